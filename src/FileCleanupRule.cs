namespace Desktop.WinForms;

/// <summary>
/// Описывает правило удаления файлов по имени.
/// </summary>
public sealed record FileCleanupRule(string Name, string Pattern, bool Enabled = true);
