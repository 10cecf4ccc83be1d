/*
 * Holds one recovered file for review, with a readable label derived from its status prefix and a
 * check state that can only be turned on when the file's group allows saving. The check state
 * raises change notifications.
 */
namespace Rescate.Desktop;

using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

public sealed record ReviewEntry(string Name, string Group, string Status, string Path, string Sha256, string OriginalPath,
    string Reason, string Text, List<string> Images, bool Partial, string Note, string DerivativesFolder,
    List<SheetPreview>? Sheets = null, int DuplicateCount = 0, string? IdentifiedExtension = null) : INotifyPropertyChanged
{
    /// <summary>
    /// The label depends only on the status prefix. For example, "02_x" gives "Con avisos o daños",
    /// and any unmatched status gives "Sin validar".
    /// </summary>
    public string StatusLabel => Status.StartsWith("01_") ? "Comprobación superada" :
        Status.StartsWith("02_") ? "Con avisos o daños" :
        Status.StartsWith("03_") ? "Fragmentos" : "Sin validar";
    [JsonIgnore] public bool CanSave => Group is not ("Contenido_activo_sin_vista" or "Accesos_o_programas" or "Cambio_detectado");

    bool isChecked;

    [JsonIgnore]
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // Checking is forced off for groups that can't be saved, and the event fires only on a
            // real change. So setting true on such an entry raises nothing.
            var normalized = value && CanSave;
            if (normalized == isChecked) return;
            isChecked = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed record SheetPreview(string Name, List<List<string>> Rows);
