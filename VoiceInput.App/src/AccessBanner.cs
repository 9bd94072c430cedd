/*
 * Shows a tinted card that explains why access is blocked and offers the matching action. The
 * constructor builds it once, and Render refreshes it from state.Gate. The constructor only
 * creates and wires the controls, so the title and text stay empty until Render is first called.
 * Render shows the sign-in form for SignIn, the subscribe and recheck buttons for Lapsed, and a
 * separate recheck button for Offline.
 */
using System.Windows;
using System.Windows.Controls;
using VoiceInput.Core;
using Input = System.Windows.Input;

namespace VoiceInput.App;

/// <summary>
/// Плитка доступа в окне программы: пояснение и действие.
/// </summary>
internal sealed class AccessBanner : Border
{
	private readonly AppState state;
	private readonly TextBlock title;
	private readonly TextBlock text;
	private readonly SignInForm form;
	private readonly Button subscribe;
	private readonly Button again;
	private readonly StackPanel buttons;
	private readonly Button offlineAgain;

	public AccessBanner(AppState state, FrameworkElement styles)
	{
		this.state = state;
		CornerRadius = new CornerRadius(10);
		Padding = new Thickness(14);
		Margin = new Thickness(14, 0, 14, 12);
		SetResourceReference(BackgroundProperty, "AmberSoft");

		title = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
		text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
		text.SetResourceReference(TextBlock.ForegroundProperty, "Secondary");

		form = new SignInForm(state, styles);
		subscribe = SignInForm.Quiet(styles, "Оформить подписку");
		subscribe.Click += (_, _) => AppState.OpenCabinet();
		// This button sits beside the subscribe button, so it uses PlainButton with a left margin
		// instead of the Quiet style. It and offlineAgain do the same thing: ask state to recheck
		// access.
		again = new Button { Content = "Проверить снова", Style = (Style)styles.FindResource("PlainButton"), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		again.Click += (_, _) => state.RefreshAccess();
		offlineAgain = SignInForm.Quiet(styles, "Проверить снова");
		offlineAgain.Click += (_, _) => state.RefreshAccess();
		buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
		buttons.Children.Add(subscribe);
		buttons.Children.Add(again);
		buttons.Children.Add(offlineAgain);

		Child = new StackPanel
		{
			Children =
			{
				title,
				text,
				form,
				buttons,
			},
		};
	}

	public void Render()
	{
		var gate = state.Gate;
		// Any gate other than SignIn or Lapsed, including Offline, gets the no-connection title.
		title.Text = gate switch
		{
			Gate.SignIn => "Войдите по почте, на которую оформлена подписка",
			Gate.Lapsed => "Подписки нет",
			_ => "Нет связи с сервером",
		};
		text.Text = gate switch
		{
			Gate.Lapsed => state.Access?.Trial ?? false
				? "Оформите подписку в личном кабинете: первые 7 дней бесплатно, потом 199 ₽ в месяц."
				: "Подписка закончилась. Продлите её в личном кабинете.",
			Gate.Offline => "Программа проверяет подписку хотя бы раз в 7 дней, а последняя проверка была раньше. Подключитесь к интернету и проверьте, что на компьютере верные дата и время.",
			_ => "",
		};

		// For SignIn the text is empty, so the block collapses rather than leaving its top margin
		// as a blank gap.
		text.Visibility = text.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		form.Visibility = gate == Gate.SignIn ? Visibility.Visible : Visibility.Collapsed;
		buttons.Visibility = gate is Gate.Lapsed or Gate.Offline ? Visibility.Visible : Visibility.Collapsed;
		subscribe.Visibility = again.Visibility = gate == Gate.Lapsed ? Visibility.Visible : Visibility.Collapsed;
		offlineAgain.Visibility = gate == Gate.Offline ? Visibility.Visible : Visibility.Collapsed;
	}
}
