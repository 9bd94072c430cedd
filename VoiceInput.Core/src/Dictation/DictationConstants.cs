/*
 * Holds the fixed timings and limits of the dictation flow: recording length caps, the warning
 * window and timer tick, no-speech and too-short thresholds, microphone give-up and reopen delays,
 * how long done, sent and error states stay shown, and the level meter's decibel range.
 */
namespace VoiceInput.Core.Dictation;

/// <summary>聽寫流程用的時間與介面常數</summary>
public static class DictationConstants
{
    public const double MaxRecordSec = 120;
    /// <summary>「全文」模式的音訊上限</summary>
    public const double WholeMaxRecordSec = 65;
    public const int UrgentSec = 10;          // 離上限不足幾秒時跳警告
    /// <summary>
    /// At 50 ms the timer fires 20 times per second.
    /// </summary>
    public const int TickMs = 50;             // 計時器間隔
    public const double NoSpeechCancelSec = 6;
    public const double TooShortSec = 1.2;
    public const long MicGiveUpMs = 8000;     // 麥克風放棄逾時
    /// <summary>麥克風引擎重試前的等待</summary>
    public static readonly long[] MicEngineRetryDelaysMs = { 400, 800 };
    public const double PauseAutoSendSec    = 2; // 靜音多久自動送出
    public const long MicDataRetryMs = 3000;  // 麥克風引擎開了但不給資料時，等這麼久重開
    public const long MicStartReopenMs = 3000; // 開麥克風後等這麼久沒動靜就重開
    public const int MicEngineMaxAttempts = 3; // 麥克風引擎最多嘗試次數

    public const long DoneShowMs  = 1400;     // 插入：顯示已插入後收起
    public const long SentShowMs  = 800;      // 自動模式送出後收起
    public const long ErrorShowMs = 3000;

    // 音量表顯示範圍
    public const double LevelFloorDb = -50, LevelRangeDb = 40;
}
