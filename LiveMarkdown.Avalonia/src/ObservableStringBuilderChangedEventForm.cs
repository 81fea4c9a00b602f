/*
 * Defines the change-event delegate, whose arguments are passed by read-only reference.
 */
namespace LiveMarkdown.Avalonia;

public delegate void ObservableStringBuilderChangedEventHandler(in ObservableStringBuilderChangedEventArgs e);
