using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValteFen.Core.Files;
using ValteFen.Licensing;

namespace ValteFen.App.ViewModels;

/// <summary>Une ligne de la liste de résultats.</summary>
public sealed partial class FileRow : ObservableObject
{
    private readonly Action _selectionChanged;

    public FileRow(FileEntry entry, Action selectionChanged)
    {
        Entry = entry;
        _selectionChanged = selectionChanged;
    }

    public FileEntry Entry { get; }
    public string Name => Entry.Name;
    public string Folder => Entry.Folder;
    public string SizeText => Bytes.Format(Entry.Size);
    /// <summary>
    /// The stored time is UTC and is converted to local time before being formatted as
    /// day/month/year.
    /// </summary>
    public string DateText => Entry.LastWriteUtc.ToLocalTime().ToString("dd/MM/yyyy");

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Every change to IsSelected, whether from the UI or from code, calls the owner's callback, so
    /// selecting many rows runs it once per row.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _selectionChanged();
}

/// <summary>Un groupe de doublons affiché dans les résultats.</summary>
public sealed class DuplicateGroupRow
{
    public DuplicateGroupRow(DuplicateGroup group, IReadOnlyList<FileRow> files)
    {
        Group = group;
        Files = files;
    }

    public DuplicateGroup Group { get; }
    public IReadOnlyList<FileRow> Files { get; }
    /// <summary>
    /// Files[0] requires at least one row; an empty list throws here.
    /// </summary>
    public string Title => $"{Files.Count} exemplaires de « {Files[0].Name} » · {Bytes.Format(Group.Size)} chacun";
    public string WastedText => Bytes.Format(Group.WastedBytes) + " récupérables";
}

/// <summary>Un seuil du filtre de taille.</summary>
public sealed record ThresholdOption(string Label, long Bytes);
