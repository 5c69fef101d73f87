/*
 * Holds one paired device row: its name, a detail line and the command that forgets it.
 */
namespace NorsaTec;

internal sealed record PairedRow(string Name, string Detail, RelayCommand ForgetCommand);
