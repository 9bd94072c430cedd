/*
 * Updater states: idle, downloading, failed, or waiting to install.
 */
using System.Text.Json;

namespace VoiceInput.Core.Update;

public enum UpdateState { Idle, Downloading, Failed, WaitingToInstall }
