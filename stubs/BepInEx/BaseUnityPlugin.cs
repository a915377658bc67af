// Stand-in for BepInEx's BaseUnityPlugin and BepInPlugin attribute, written from the plug-in's calls.
using System;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Base of a plug-in: a MonoBehaviour that the loader adds to a GameObject.</summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
    }

    /// <summary>Marks a plug-in class with its id, name and version; the loader finds plug-ins by it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }
}
