using System.IO;
using Microsoft.IO.Enumeration;

namespace Desktop.WinForms;

/// <summary>
/// Удаляет файлы в указанной папке по правилам фильтрации.
/// </summary>
public static class FileBrowserCleanupService
{
    /// <summary>
    /// Удаляет файлы, имена которых совпадают с активными правилами.
    /// </summary>
    /// <param name="folder">Папка, из которой нужно удалить файлы.</param>
    /// <param name="rules">Правила фильтрации имён файлов.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Количество удалённых файлов и сведения о файлах, которые не удалось удалить.</returns>
    public static Task<FileCleanupResult> DeleteMatchingFilesAsync(
        string folder,
        IReadOnlyList<FileCleanupRule> rules,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(rules);

        // Resolving the path first makes the not-found message and every reported failure path
        // absolute.
        string fullFolder = Path.GetFullPath(folder);

        if (!Directory.Exists(fullFolder))
        {
            throw new DirectoryNotFoundException($"The folder does not exist: {fullFolder}");
        }

        // The rules are copied before the background run, so later edits to the caller's list do
        // not affect it. If no rule is enabled, nothing is deleted and the count is zero.
        FileCleanupRule[] enabledRules = rules.Where(rule => rule.Enabled).ToArray();
        // If the token is already cancelled, the task ends as cancelled without touching any file.
        return Task.Run(() => DeleteMatchingFiles(fullFolder, enabledRules, cancellationToken), cancellationToken);
    }

    private static FileCleanupResult DeleteMatchingFiles(
        string folder,
        IReadOnlyList<FileCleanupRule> rules,
        CancellationToken cancellationToken)
    {
        var failures = new List<FileCleanupFailure>();
        int deletedCount = 0;

        // The listing is copied first so that deleting files does not disturb the enumeration.
        foreach (string filePath in Directory.EnumerateFiles(folder).ToArray())
        {
            // Cancellation is checked between files. Files already deleted stay deleted, and no
            // partial result is returned.
            cancellationToken.ThrowIfCancellationRequested();

            string fileName = Path.GetFileName(filePath);

            // Удаляем файл, если его имя совпадает хотя бы с одним правилом.
            if (rules.Any(rule => FileSystemName.MatchesSimpleExpression(rule.Pattern.AsSpan(), fileName.AsSpan(), true)))
            {
                // Only I/O, access and security errors are recorded. Any other exception ends the
                // whole run.
                try
                {
                    File.Delete(filePath);
                    deletedCount++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    failures.Add(new FileCleanupFailure(filePath, ex));
                }
            }

            // После удаления исходного файла обрабатываем связанный alternate data stream отдельно.
            string zoneIdentifierPath = filePath + ":Zone.Identifier";

            // The pattern is matched against the name with the stream suffix added. For example,
            // "*.exe" does not match "a.exe:Zone.Identifier", but "*" does. A file deleted above
            // no longer exists here, so its stream is skipped.
            if (rules.Any(rule => FileSystemName.MatchesSimpleExpression(rule.Pattern.AsSpan(), (fileName + ":Zone.Identifier").AsSpan(), true)) &&
                File.Exists(zoneIdentifierPath))
            {
                try
                {
                    File.Delete(zoneIdentifierPath);
                    // Streams are counted the same way as files, so the count can be larger than
                    // the number of files removed.
                    deletedCount++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    failures.Add(new FileCleanupFailure(zoneIdentifierPath, ex));
                }
            }
        }

        return new FileCleanupResult(deletedCount, failures);
    }
}
