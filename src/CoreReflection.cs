/*
 * Caches AccessTools.Field lookups by type and name, null results included. After 1024 entries no
 * new ones are added, and uncached lookups still go to AccessTools every time.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Welvavia.REPO.Core;

public static class CoreReflection
{
    static readonly Dictionary<(Type, string), FieldInfo> fields = new();
    public static FieldInfo Field(Type type, string name)
    {
        var key = (type, name);
        if (fields.TryGetValue(key, out var field)) return field;
        field = AccessTools.Field(type, name);
        if (fields.Count < 1024) fields.Add(key, field);
        return field;
    }
}
