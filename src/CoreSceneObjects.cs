/*
 * Returns every component of type T in the scene, inactive objects included. The list is cached
 * per closed generic type and is queried again only after the scene from CoreApi.Context changes
 * or 2 seconds of unscaled time pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Welvavia.REPO.Core;

public static class CoreSceneObjects<T> where T : Component
{
    static int scene = int.MinValue;
    static float next;
    static IReadOnlyList<T> items = Array.Empty<T>();
    public static IReadOnlyList<T> Get()
    {
        int current = CoreApi.Context.Scene;
        if (scene == current && Time.unscaledTime < next) return items;
        scene = current;
        next = Time.unscaledTime + 2f;
        items = Array.AsReadOnly(Object.FindObjectsOfType<T>(true));
        return items;
    }
}
