/*
 * Keeps bound list items stable across refreshes. ReuseUnchanged swaps each incoming item for the
 * earlier instance with the same key and identical JSON, and Apply then edits the target in place
 * with Move, Insert and RemoveAt until it matches the incoming order. Calling ReuseUnchanged first
 * gives Apply the earlier instances, so it can move them rather than insert new ones.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace GalveRel.Client.Services;

#pragma warning disable IL2026, IL3050

/// <summary>
/// Reorders an observable collection without replacing its item containers.
/// </summary>
public static class NavigationListSynchronizer
{
    /// <summary>
    /// Keeps items whose serialized content is unchanged so bound controls do not replace their state.
    /// </summary>
    public static List<T> ReuseUnchanged<T>(IEnumerable<T> previous, IEnumerable<T> incoming, Func<T, string?> key)
    {
        // Items with blank keys are never reused; when keys repeat, ignoring case, the first
        // earlier item wins.
        var known = previous
            .Where(item => !string.IsNullOrWhiteSpace(key(item)))
            .GroupBy(item => key(item)!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        return incoming.Select(item =>
        {
            var name = key(item);
            // The JSON of both items is compared, so any change to a serialized property makes the
            // incoming item replace the old one.
            return name is not null && known.TryGetValue(name, out var current) &&
                   JsonSerializer.Serialize(current) == JsonSerializer.Serialize(item)
                ? current
                : item;
        }).ToList();
    }

    public static void Apply<T>(ObservableCollection<T> target, IEnumerable<T> incoming)
    {
        var source = incoming.ToList();
        for (var i = 0; i < source.Count; i++)
        {
            if (i >= target.Count || !EqualityComparer<T>.Default.Equals(target[i], source[i]))
            {
                // Example: target [A,B,C] with source [C,A,B]. At i=0, C is found at offset 2, so
                // Move(2,0) gives [C,A,B] and later positions already match.
                var existing = target.Skip(i).ToList().IndexOf(source[i]);
                if (existing >= 0)
                    target.Move(i + existing, i);
                else
                    target.Insert(i, source[i]);
            }
        }

        // Once the loop finishes, the first source.Count slots match the source, so anything left
        // after them was not in the incoming list.
        while (target.Count > source.Count)
            target.RemoveAt(target.Count - 1);
    }
}
#pragma warning restore IL2026, IL3050
