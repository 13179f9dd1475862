namespace VelneVel.Tray.Core;

/// 로그온 자동 시작에 등록할 명령을 만들고 읽는다. 명령은 실행파일 경로에 창 없이
/// 시작하자는 인자를 붙인 것이다.
public static class AutoStartCommand
{
    /// 로그온 자동 시작 값 이름.
    public const string RunValueName = "VelneVel";

    /// 창 없이 시작하자는 인자.
    public const string BackgroundArgument = "--background";

    /// <summary>
    /// Quotes the path so spaces inside it survive; ExecutableOf reads it back up to the closing
    /// quote.
    /// </summary>
    public static string For(string executablePath) => $"\"{executablePath}\" {BackgroundArgument}";

    /// 등록된 명령에서 실행파일 경로를 뽑는다.
    public static string? ExecutableOf(string? runValue)
    {
        if (string.IsNullOrWhiteSpace(runValue))
        {
            return null;
        }
        var value = runValue.Trim();
        if (value.StartsWith('"'))
        {
            // 따옴표로 감싼 경로면 닫는 따옴표 앞까지가 경로다.
            var end = value.IndexOf('"', 1);
            // An empty pair of quotes or a missing closing quote yields null.
            return end > 1 ? value[1..end] : null;
        }
        var space = value.IndexOf(' ', StringComparison.Ordinal);
        // Unquoted values are cut at the first space, so an unquoted path containing spaces comes
        // back truncated.
        return space < 0 ? value : value[..space];
    }

    /// StartupApproved 값이 "사용 안 함"을 명시했는지. 바이트 배열은 윈도우가 그대로 돌려준
    /// 값, 관련 값이 없으면 null. 첫 바이트의 가장 낮은 비트가 켜져 있으면(예: 3) 명시적 중지다.
    public static bool IsApprovedValueDisabled(byte[]? value) =>
        value is { Length: > 0 } && (value[0] & 1) == 1;
}
