namespace AlleVex.Core.Helpers;

public sealed record EventGroupCount<TKey, TValue>(TKey Key, TValue Count);
