using System;

namespace Shared.Storage.Tagging
{
    /// <summary>
    /// Tag activities that may be joined have equal keys.
    /// </summary>
    public record TagActivityToSaveKey(string TagCombination, string Notes, TimeSpan Offset);
}
