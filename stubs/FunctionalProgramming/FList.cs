// Stand-in for the FunctionalProgramming library: its immutable list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FunctionalProgramming;

public static class FList
{
    public static FList<T> Create<T>(ReadOnlySpan<T> items)
    {
        var list = FList<T>.Empty;
        for (var i = items.Length - 1; i >= 0; i--) list = list.AddFirst(items[i]);
        return list;
    }
}

/// <summary>An immutable singly linked list; every change gives a new list.</summary>
[CollectionBuilder(typeof(FList), nameof(FList.Create))]
public sealed class FList<T> : IEnumerable<T>
{
    private readonly T _head = default!;
    private readonly FList<T>? _tail;

    private FList()
    {
    }

    private FList(T head, FList<T> tail)
    {
        _head = head;
        _tail = tail;
    }

    public static FList<T> Empty { get; } = new();

    public bool IsEmpty => _tail is null;

    public FList<T> AddFirst(T item) => new(item, this);

    /// <summary>The list without the first item equal to the given one.</summary>
    public FList<T> Remove(T item) =>
        IsEmpty ? this
        : EqualityComparer<T>.Default.Equals(_head, item) ? _tail!
        : _tail!.Remove(item).AddFirst(_head);

    public IEnumerator<T> GetEnumerator()
    {
        for (var node = this; !node.IsEmpty; node = node._tail!) yield return node._head;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
