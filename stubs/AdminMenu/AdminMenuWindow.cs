// Stand-in for the admin-menu mod that hosts src/Welvotra/AdminMenuTab.cs: it finds, in the loaded
// plugins, a type named AdminMenuTab with static GetTabInfo, IsTabVisible and DrawTab, prints the
// tab's info once and draws the tab in every GUI pass while the menu is open. It offers no optional
// panel API (no AdminMenu.PanelApi), so the tab uses its own fallbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace AdminMenu
{
    public sealed class AdminMenuWindow : MonoBehaviour
    {
        public const float Width = 900f;

        static AdminMenuWindow open;
        static readonly HashSet<Type> told = new HashSet<Type>();
        readonly List<Type> tabs = new List<Type>();

        /// <summary><c>admin</c> opens the menu, <c>admin close</c> closes it.</summary>
        internal static void Command(bool close)
        {
            if (close)
            {
                if (open != null) Destroy(open.gameObject);
                open = null;
                Console.WriteLine("admin menu closed");
                return;
            }
            if (open != null) return;
            open = new GameObject("AdminMenu").AddComponent<AdminMenuWindow>();
            foreach (var plugin in Chainloader.PluginInfos.Values.Where(p => p.Instance != null))
                foreach (Type tab in plugin.Instance.GetType().Assembly.GetTypes().Where(t => t.Name == "AdminMenuTab"))
                {
                    open.tabs.Add(tab);
                    if (told.Add(tab)) Console.WriteLine("admin tab: " + tab.GetMethod("GetTabInfo", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null));
                }
            Console.WriteLine($"admin menu open: {open.tabs.Count} tabs");
        }

        static object Static(Type type, string name) =>
            type.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
            ?? type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);

        void OnGUI()
        {
            foreach (Type tab in tabs)
                if (Static(tab, "IsTabVisible") is bool visible && visible)
                    tab.GetMethod("DrawTab", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, new object[] { Width });
        }
    }
}
