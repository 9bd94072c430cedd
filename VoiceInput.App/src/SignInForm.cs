/*
 * Lets the user request a code by email and then enter it. The form switches between an email row
 * and a code row through the codeSent flag. Send and Login both set busy, clear the error and
 * await AppState; any returned problem, or a generic network message, goes into the error line.
 * Update is the one place that derives visibility and button enablement from codeSent, busy and
 * the field texts, so every state change ends with a call to it.
 */
using System.Windows;
using System.Windows.Controls;
using VoiceInput.Core;
using Input = System.Windows.Input;

namespace VoiceInput.App;

/// <summary>
/// Вход по почте: письмо с кодом и ввод кода.
/// </summary>
internal sealed class SignInForm : StackPanel
{
	private readonly AppState state;
	private readonly TextBox email;
	private readonly TextBox code;
	private readonly Button send;
	private readonly Button enter;
	private readonly Grid emailRow;
	private readonly Grid codeRow;
	private readonly TextBlock sentTo;
	private readonly TextBlock error;
	private readonly Button other;
	/// <summary>
	/// While this is true, both buttons are disabled and Send and Login return at once, so a second
	/// request cannot start before the first one finishes.
	/// </summary>
	private bool busy;
	private bool codeSent;

	public SignInForm(AppState state, FrameworkElement styles)
	{
		this.state = state;
		email = new TextBox { Style = (Style)styles.FindResource("FieldBox"), Tag = "Почта" };
		send = Quiet(styles, "Получить код");
		emailRow = Row(email, send);
		sentTo = Small("");

		code = new TextBox { Style = (Style)styles.FindResource("FieldBox"), Tag = "Код из письма" };
		enter = Quiet(styles, "Войти");
		codeRow = Row(code, enter);

		other = new Button { Content = "Другая почта", Style = (Style)styles.FindResource("PlainButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
		error = Small("");
		error.SetResourceReference(TextBlock.ForegroundProperty, "Amber");

		Children.Add(emailRow);
		Children.Add(sentTo);
		Children.Add(codeRow);
		Children.Add(other);
		Children.Add(error);

		email.TextChanged += (_, _) => Update();
		code.TextChanged += (_, _) => Update();
		email.KeyDown += (_, e) => { if (e.Key == Input.Key.Enter) Send(); };
		code.KeyDown += (_, e) => { if (e.Key == Input.Key.Enter) Login(); };
		send.Click += (_, _) => Send();
		enter.Click += (_, _) => Login();
		// Going back to the email row clears the typed code and the error but keeps the address.
		other.Click += (_, _) => { codeSent = false; code.Text = ""; error.Text = ""; Update(); };
		Update();
	}

	private void Update()
	{
		emailRow.Visibility = codeSent ? Visibility.Collapsed : Visibility.Visible;
		sentTo.Visibility = codeRow.Visibility = other.Visibility = codeSent ? Visibility.Visible : Visibility.Collapsed;
		sentTo.Text = "Код отправлен на " + email.Text.Trim() + ". Если письма нет, проверьте папку «Спам».";
		// The only address check is that the text contains "@".
		send.IsEnabled = !busy && email.Text.Contains('@');
		// The button is enabled only when Account.CodeDigits yields exactly six digits from the
		// typed code.
		enter.IsEnabled = !busy && Account.CodeDigits(code.Text).Length == 6;
		error.Visibility = error.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private async void Send()
	{
		if (busy || !email.Text.Contains('@')) return;
		busy = true;
		error.Text = "";
		Update();
		try
		{
			string problem = await state.RequestCode(email.Text.Trim());
			// On success, focus is queued through the dispatcher because the code row stays
			// collapsed until the finally block's Update shows it.
			if (problem is not null) error.Text = problem;
			else { codeSent = true; Dispatcher.BeginInvoke(() => code.Focus()); }
		}
		catch (Exception error)
		{
			Log.Write("код не запрошен: " + error.Message);
			// The local exception named error hides the field, hence this.error.
			this.error.Text = "Сервер не ответил. Проверьте интернет и попробуйте ещё раз.";
		}
		finally
		{
			busy = false;
			Update();
		}
	}

	private async void Login()
	{
		string digits = Account.CodeDigits(code.Text);
		if (busy || digits.Length != 6) return;
		busy = true;
		error.Text = "";
		Update();
		try
		{
			string problem = await state.Login(email.Text.Trim(), digits);
			if (problem is not null) error.Text = problem;
		}
		catch (Exception error)
		{
			Log.Write("вход не выполнен: " + error.Message);
			this.error.Text = "Сервер не ответил. Проверьте интернет и попробуйте ещё раз.";
		}
		finally
		{
			busy = false;
			Update();
		}
	}

	private static Grid Row(TextBox field, Button button)
	{
		var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
		row.ColumnDefinitions.Add(new ColumnDefinition());
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.Children.Add(field);
		button.Margin = new Thickness(8, 0, 0, 0);
		Grid.SetColumn(button, 1);
		row.Children.Add(button);
		return row;
	}

	/// <summary>
	/// AccessBanner also uses this to build its own buttons.
	/// </summary>
	internal static Button Quiet(FrameworkElement styles, string title) =>
		new() { Content = title, Style = (Style)styles.FindResource("QuietButton"), VerticalAlignment = VerticalAlignment.Center };

	internal static TextBlock Small(string text)
	{
		var block = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
		block.SetResourceReference(TextBlock.ForegroundProperty, "Secondary");
		return block;
	}
}
