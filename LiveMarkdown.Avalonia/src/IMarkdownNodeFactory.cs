/*
 * Factories expose their node type untyped through MarkdownType; the covariant generic form also
 * creates nodes.
 */
using System;

namespace LiveMarkdown.Avalonia;

public interface IMarkdownNodeFactory<out TNode> : IMarkdownNodeFactory where TNode : MarkdownNode
{
    TNode CreateNode();
}

public interface IMarkdownNodeFactory
{
    Type MarkdownType { get; }
}
