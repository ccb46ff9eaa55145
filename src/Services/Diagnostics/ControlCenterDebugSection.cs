/*
 * Describes one titled debug section of a control center: Id, Title, Summary and Kind are set once
 * in the constructor. Its rows live in a getter-only observable collection, so bound views are
 * notified as rows are added or removed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BrinoRex.Core.Services.Diagnostics;

public sealed class ControlCenterDebugSection : INotifyPropertyChanged
{
    public ControlCenterDebugSection(
        string id,
        string title,
        string summary,
        string kind)
    {
        Id = id;
        Title = title;
        Summary = summary;
        Kind = kind;
    }

    public string Id { get; }

    public string Title { get; }

    public string Summary { get; }

    public string Kind { get; }

    public ObservableCollection<ControlCenterDebugRow> Rows { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
}
