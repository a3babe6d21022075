namespace Desktop.WinForms;

/// <summary>
/// Итог удаления файлов по правилам.
/// </summary>
public sealed record FileCleanupResult(int DeletedCount, IReadOnlyList<FileCleanupFailure> Failures);
