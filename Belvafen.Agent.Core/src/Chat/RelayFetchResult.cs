namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// 中继侧 fetch_user 的结果（UDS 通知里的 v1:&lt;outcome&gt;:&lt;byte_len&gt; 形式，outcome=ok 时带字节数）；
/// 即时知会用，非持久记录
/// </summary>
/// <param name="Outcome">结果类别</param>
/// <param name="Length">ok 时为落盘字节数，否则 0</param>
/// <param name="Detail">写入失败的细项（file_write 类别时）；无则 null</param>
public sealed record RelayFetchResult(RelayFetchOutcome Outcome, long Length = 0, string? Detail = null);
