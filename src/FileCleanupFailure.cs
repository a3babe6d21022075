namespace Desktop.WinForms;

/// <summary>
/// Содержит информацию о файле, который не удалось удалить.
/// </summary>
/// <param name="Path">Полный путь к файлу.</param>
/// <param name="Exception">Исключение, возникшее при удалении файла.</param>
public sealed record FileCleanupFailure(string Path, Exception Exception);
