namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>One finished write into a watched destination directory.</summary>
/// <param name="FullPath">Absolute destination path of the file that was written.</param>
/// <param name="Bytes">Its size on disk now.</param>
public sealed record FileWriteNotice(string FullPath, long Bytes);
