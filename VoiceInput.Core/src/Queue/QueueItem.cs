namespace VoiceInput.Core.Queue;

// recId 가 서버 유니크키 — 재시도 YES/저장소/audio 경로 (6-6.8.3①)
// parts>0 이면 오디오는 구간별 파일(<recId>.p0.m4a …)로 따로 두고(이어보내기 60~90s짜리 긴 녹음),
// 재전송은 전체를 올리지 않고 실패한 조각부터(범위 선택 재전송 등).
// tailSilent — 마지막 조각이 무음(이어보내기 증거 규칙을 클라가 판단하는 서버 계약).
public sealed record QueueItem(string RecId, long CreatedAt, int Attempts, int ServerTries,
    string Hold, bool NoRecent, bool Busy, string? AudioPath,
    int Parts = 0, bool TailSilent = false, bool Multiline = true);

// 보류 상태 저장(CreatedAt/Attempts 가 메타에 같이 실린다 — 큐는 재시작 뒤 그대로 남는다)
// 동시 접근 규칙: 파일 단위 원자성 + 슬롯별 busy. flush/삭제가 동시에 건을 다루지 않게.
