// Avalonia 12 provides the clipboard's text/bitmap calls and IStorageItem.TryGetLocalPath as
// extension methods in these namespaces; the companion calls them as members.
global using Avalonia.Input.Platform;
global using Avalonia.Platform.Storage;
