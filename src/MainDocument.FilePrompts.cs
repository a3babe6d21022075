/*
 * Carries a finished copy or move from the confirmation prompt to browser documents that
 * subscribe. The prompt normalizes and de-duplicates the selected paths, runs the file work off
 * the UI thread, then announces the result through the static notifier. Notifications go out
 * whether the batch succeeds or fails, so listeners can rescan folders that may have changed
 * part-way through.
 */
namespace Desktop.WinForms;

/// <summary>Payload for work that changed one or more filesystem paths.</summary>
public sealed class FileTransferCompletedEventArgs : EventArgs
{
    /// <param name="sourcePaths">Exact source paths selected for the operation.</param>
    /// <param name="destination">Directory that received the operation.</param>
    public FileTransferCompletedEventArgs(string[] sourcePaths, string destination)
    {
        SourcePaths = sourcePaths;
        Destination = destination;
    }

    /// <summary>Gets the source paths the worker acted on.</summary>
    public IReadOnlyList<string> SourcePaths { get; }

    /// <summary>Gets the destination directory the worker targeted.</summary>
    public string Destination { get; }
}

/// <summary>Publishes coarse filesystem change notifications to interested browser documents.</summary>
public static class FileTransferNotifications
{
    /// <summary>Raised after a copy or move worker publishes its result.</summary>
    public static event EventHandler<FileTransferCompletedEventArgs>? Completed;

    /// <summary>Publishes a completed transfer.</summary>
    /// <param name="sourcePaths">Source paths selected by the worker.</param>
    /// <param name="destination">Destination directory targeted by the worker.</param>
    public static void Publish(string[] sourcePaths, string destination)
    {
        // The event fires synchronously on the publishing thread with a null sender; after the
        // awaited work in TransferAsync that is the prompt's UI thread.
        Completed?.Invoke(null, new FileTransferCompletedEventArgs(sourcePaths, destination));
    }
}

/// <summary>Final confirmation prompt for copying or moving thumbnails to another folder.</summary>
internal sealed class FileTransferPromptDocument : Form
{
    /// <summary>
    /// Full, de-duplicated source paths; the same array is published on success and on failure.
    /// </summary>
    private readonly string[] _sourcePaths;
    private readonly string _destination;
    /// <summary>
    /// Receives a failed transfer's exception and an operation label such as "Move selected files".
    /// </summary>
    private readonly Action<Exception, string> _report;
    /// <summary>
    /// Set for the duration of a TransferAsync run and cleared in its finally block.
    /// </summary>
    private bool _transferring;
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom,
        AutoSize = true,
        Padding = new Padding(8),
    };

    public FileTransferPromptDocument(
        IEnumerable<string> sourcePaths,
        string destination,
        Action<Exception, string> report)
    {
        // Case-insensitive de-duplication means two spellings of one file, such as "a.jpg" and
        // "A.JPG", are transferred once.
        _sourcePaths = sourcePaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        _destination = Path.GetFullPath(destination);
        _report = report;
        // An empty selection or a missing destination throws before any controls are built.
        if (_sourcePaths.Length == 0)
        {
            throw new ArgumentException("At least one source file is required.", nameof(sourcePaths));
        }

        if (!Directory.Exists(_destination))
        {
            throw new DirectoryNotFoundException("The destination folder no longer exists: " + _destination);
        }

        Text = "Copy or move files";
        Size = new Size(520, 240);
        MinimumSize = new Size(420, 200);

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 3,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = $"Transfer {_sourcePaths.Length:N0} selected file(s) to:{Environment.NewLine}{_destination}{Environment.NewLine}{Environment.NewLine}Existing names are preserved by adding a numbered suffix; files are never overwritten.",
            TextAlign = ContentAlignment.MiddleLeft,
        }, 0, 0);

        // Right-to-left flow places the first-added button rightmost, so the buttons read Copy,
        // Move, Cancel from left to right.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(CreateButton("Cancel", (_, _) => Close()));
        // Move and Copy share TransferAsync, differing only in the move flag.
        buttons.Controls.Add(CreateButton("Move", async (_, _) => await TransferAsync(move: true)));
        buttons.Controls.Add(CreateButton("Copy", async (_, _) => await TransferAsync(move: false)));
        layout.Controls.Add(buttons, 0, 1);
        layout.Controls.Add(_status, 0, 2);
        Controls.Add(layout);
    }

    private static Button CreateButton(string label, EventHandler handler)
    {
        Button button = new() { Text = label, AutoSize = true };
        button.Click += handler;
        return button;
    }

    private async Task TransferAsync(bool move)
    {
        // A click while a transfer runs starts no second one over the same files.
        if (_transferring) return;
        _transferring = true;
        try
        {
            // Destination collision checks can be slow on removable drives and network shares.
            string[] finalPaths = await Task.Run(() =>
            {
                List<string> paths = new(_sourcePaths.Length);
                // Files are handled one at a time, and the first failure stops the batch; files
                // already handled stay moved or copied.
                foreach (string source in _sourcePaths)
                {
                    if (!File.Exists(source))
                    {
                        throw new FileNotFoundException("A selected source file no longer exists.", source);
                    }

                    // The source directory is compared with the full destination path, so a file
                    // already in that folder stops the batch instead of getting a suffixed
                    // duplicate of itself.
                    if (string.Equals(Path.GetDirectoryName(source), _destination, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("The file is already in the destination folder: " + Path.GetFileName(source));
                    }

                    string target = BrowserFileSystem.GetNonCollidingPath(_destination, Path.GetFileName(source));
                    if (move)
                    {
                        // The two-argument File.Move and File.Copy throw if the target already
                        // exists instead of replacing it.
                        File.Move(source, target);
                    }
                    else
                    {
                        File.Copy(source, target);
                    }

                    paths.Add(target);
                }

                return paths.ToArray();
            });

            _status.Text = $"{(move ? "Moved" : "Copied")} {finalPaths.Length:N0} file(s).";
            Serilog.Log.Information("{Operation} {FileCount} files to {DestinationFolder}", move ? "Moved" : "Copied", finalPaths.Length, _destination);
            // Listeners receive the source paths and destination, not the suffixed target names in
            // finalPaths.
            FileTransferNotifications.Publish(_sourcePaths, _destination);
            // Setting DialogResult before Close lets a caller that showed this as a dialog see a
            // successful transfer.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Serilog.Log.Error(exception, "File transfer to {DestinationFolder} failed", _destination);
            // Earlier files in the batch may already have moved or been copied, so listeners are
            // still told to refresh.
            FileTransferNotifications.Publish(_sourcePaths, _destination);
            _status.Text = "Transfer failed: " + exception.Message;
            _report(exception, move ? "Move selected files" : "Copy selected files");
        }
        finally
        {
            // Clearing the flag lets the user retry with Copy or Move after a failure.
            _transferring = false;
        }
    }
}
