/*
 * Builds a JSON problem report, posts it and shows the result. The report holds machine facts read
 * from the registry and Win32, the app's settings and state, a log tail and any leftover
 * engine-loading mark. Ask is the entry point: it asks for a comment, calls Contents, then Send,
 * and if sending fails it offers SaveToDesktop. Contents runs HideHome last, so the user's profile
 * path in string values is replaced by "~" before anything is sent or saved. The helpers that read
 * the system return "?", 0 or a plain version string on access or I/O errors instead of throwing.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VoiceInput.Core;

namespace VoiceInput.App;

/// <summary>
/// Отчёт о проблеме: что на компьютере, как программа настроена и что о себе рассказала, плюс комментарий.
/// </summary>
internal static class Report
{
	/// <summary>
	/// Uses Config.ReportUrl when it is set, otherwise a built-in address; a new Uri is created on
	/// each read.
	/// </summary>
	private static Uri Endpoint => new(Config.ReportUrl ?? "https://reports.example/voice-report.php");

	public static async void Ask(AppState state, System.Windows.FrameworkElement styles)
	{
		var (answer, comment) = Dialog.Ask(styles, "Отправить отчёт о проблеме",
			"В отчёт попадут сведения о компьютере, настройки программы и её журнал. Надиктованный текст и история в него не попадают.\n\nЧто случилось? Можно не писать.",
			["Отправить", "Отмена"], true);
		// Index 0 is "Send"; any other answer returns without building a report.
		if (answer != 0) return;

		var report = Contents(comment, state);
		string number = await Send(report);
		if (number is not null)
		{
			Dialog.Ask(styles, "Отчёт отправлен", "Номер отчёта: " + number + ". Если напишете в поддержку, назовите его.", ["Закрыть"]);
			return;
		}

		// Only the first button, "Save file", writes the report, and it saves the same object that
		// failed to send.
		if (Dialog.Ask(styles, "Не удалось отправить отчёт",
			"Проверьте интернет и попробуйте ещё раз. Можно сохранить отчёт файлом на рабочий стол и прислать его в поддержку.",
			["Сохранить файл", "Закрыть"]).Item1 == 0) SaveToDesktop(report);
	}

	/// <summary>Что именно уйдёт, без отправки: для проверки и для файла.</summary>
	public static JsonObject Contents(string comment, AppState state)
	{
		var settings = state.Settings;
		// A missing install id is created once and saved at once, so later reports from this
		// installation carry the same id.
		if (settings.InstallId is null)
		{
			settings.InstallId = Guid.NewGuid().ToString().ToUpperInvariant();
			settings.Save(Config.SettingsPath);
		}

		string model = state.Setup switch
		{
			Setup.Ready => "готова: " + Path.Combine(Config.ModelsDir, state.Model.File),
			Setup.Downloading => $"скачивается: {state.Downloaded} из {state.Model.Size}" + (state.DownloadOffline ? ", нет интернета" : ""),
			Setup.Choosing => "выбирается устройство",
			Setup.Loading => "загружается",
			_ => "ошибка: " + state.SetupError,
		};

		var report = new JsonObject
		{
			["app"] = "voice-input",
			["platform"] = "windows",
			["version"] = Config.Version,
			["build"] = Config.Build,
			["install"] = settings.InstallId,
		};

		// The comment is trimmed and capped at 4000 characters; a 5000-character comment keeps
		// only its first 4000.
		report["comment"] = comment.Trim().Length > 4000 ? comment.Trim()[..4000] : comment.Trim();
		report["system"] = new JsonObject
		{
			["windows"] = WindowsName(),
			["model"] = Machine("SystemManufacturer") + " " + Machine("SystemProductName"),
			["cpu"] = Processor(),
			["memoryGB"] = MemoryGB(),
			["freeDiskGB"] = FreeDiskGB(),
			["language"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
			["gpus"] = string.Join("; ", state.Gpus.Select(gpu => $"{gpu.Index}: {gpu.Name}{(gpu.Integrated ? " (встроенная)" : "")}")),
		};

		report["app_state"] = new JsonObject
		{
			["microphone"] = state.MicProblem ?? "в порядке",
			["engine"] = $"устройство {settings.EngineDevice}, библиотека {Recognizer.Engine}",
			["model"] = model,
			["key"] = state.DictationKey.Title,
			["sounds"] = settings.SoundsOn,
			["island_in_idle"] = settings.IslandInIdle,
			["island_on_top"] = settings.IslandOnTop,
			["float_on_top"] = settings.FloatOnTop,
			["autostart"] = AutoStart.Enabled,
			["access"] = state.Gate.ToString(),
		};

		report["log"] = Log.Tail(400);
		// Non-empty only while the loading mark file still exists; it then holds the file's
		// contents, or "?" if the file cannot be read.
		report["crash"] = File.Exists(Config.LoadingMark) ? "осталась метка загрузки движка: " + SafeRead(Config.LoadingMark) : "";
		HideHome(report);
		return report;
	}

	/// <summary>Домашний каталог заменяется на "~" в строках JSON, которые уйдут в отчёт.</summary>
	private static void HideHome(JsonNode? node)
	{
		string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		if (home.Length == 0) return;
		// ToList copies the keys first because values are reassigned inside the loop. Only string
		// values are rewritten, case-insensitively; every other node goes back through HideHome,
		// which only acts on objects.
		if (node is JsonObject obj)
			foreach (string key in obj.Select(pair => pair.Key).ToList())
			{
				if (obj[key] is JsonValue value && value.TryGetValue<string>(out string text))
					obj[key] = text.Replace(home, "~", StringComparison.OrdinalIgnoreCase);
				else
					HideHome(obj[key]);
			}
	}

	private static string WindowsName()
	{
		try
		{
			using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
				.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
			string name = key?.GetValue("ProductName") as string ?? "Windows";
			int build = int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out int b) ? b : 0;
			// For builds from 22000 up, "Windows 10" in the name becomes "Windows 11". An
			// unreadable build number counts as 0 and leaves the name unchanged.
			if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
			return $"{name} {key?.GetValue("DisplayVersion")} (сборка {build}.{key?.GetValue("UBR")}), {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}";
		}
		catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
		{
			return Environment.OSVersion.VersionString;
		}
	}

	private static string Machine(string name)
	{
		try
		{
			using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
				.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
			return (key?.GetValue(name) as string ?? "?").Trim();
		}
		catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return "?"; }
	}

	private static string Processor()
	{
		try
		{
			using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
				.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
			return $"{(key?.GetValue("ProcessorNameString") as string ?? "?").Trim()}, ядер: {Environment.ProcessorCount}";
		}
		catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return "?"; }
	}

	private static long MemoryGB()
	{
		var status = new Native.MEMORYSTATUSEX { dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
		// Total physical memory in bytes is divided by 2^30 and rounded: 17,179,869,184 bytes
		// gives 16. If the call fails, the result is 0.
		return Native.GlobalMemoryStatusEx(ref status) ? (long)Math.Round(status.ullTotalPhys / 1073741824.0) : 0;
	}

	private static long FreeDiskGB()
	{
		// Free space on the system drive in decimal gigabytes, truncated: 250,900,000,000 bytes
		// gives 250.
		try { return new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").AvailableFreeSpace / 1000000000; }
		catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException) { return 0; }
	}

	private static string SafeRead(string path)
	{
		try { return File.ReadAllText(path); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return "?"; }
	}

	public static async Task<string> Send(JsonObject report)
	{
		try
		{
			using var content = new StringContent(report.ToJsonString(), Encoding.UTF8, "application/json");
			using HttpResponseMessage response = await Http.PostAsync(Endpoint, content);
			string raw = await response.Content.ReadAsStringAsync();
			// A number comes back only for a success status whose body is a JSON object with a
			// string "id"; anything else yields null, and the status code is logged.
			string number = response.IsSuccessStatusCode && JsonNode.Parse(raw) is JsonObject answer
				&& answer["id"] is JsonValue value && value.TryGetValue<string>(out string text) ? text : null;
			Log.Write(number is null ? $"отчёт не отправлен: ответ {(int)response.StatusCode}" : "отчёт отправлен: " + number);
			return number;
		}
		catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
		{
			// Network errors, the client timeout (which shows up as TaskCanceledException) and
			// unparsable bodies all end here with null, which Ask treats as a failed send.
			Log.Write("отчёт не отправлен: " + error.Message);
			return null;
		}
	}

	private static void SaveToDesktop(JsonObject report)
	{
		try
		{
			string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Голосовой ввод — отчёт.json");
			// Indented output with relaxed escaping keeps Cyrillic text readable in the file; an
			// existing file with the same name is overwritten.
			File.WriteAllText(file, report.ToJsonString(new JsonSerializerOptions
			{
				WriteIndented = true,
				Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
			}), Encoding.UTF8);
			// Opens Explorer with the saved file selected so the user can find it.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
		{
			Log.Write("отчёт не сохранился на рабочий стол: " + error.Message);
		}
	}

	/// <summary>
	/// One shared client serves every Send call, and its 30-second timeout bounds each attempt.
	/// </summary>
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
}
