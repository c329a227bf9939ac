using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Harmony's patches are process-wide, so the plugin is loaded once per test run, into a
    /// config folder whose file holds a radius past its range and the old default recipe.
    /// </summary>
    public class World
    {
        private static readonly Lazy<World> Shared = new Lazy<World>(() => new World());
        public static World Get() => Shared.Value;

        public Host Host { get; }
        /// <summary>The config file as the plugin left it after loading.</summary>
        public string LoadedConfig { get; }

        private World()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "chestterminal-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            var file = Path.Combine(Paths.ConfigPath, "pellatia.ChestTerminal.cfg");
            File.WriteAllText(file, "[General]\nRadius = 500\n\n[Piece]\nRecipe = FineWood:10,Bronze:2,SurtlingCore:1\n");
            Host = new Host(new string[0]);
            LoadedConfig = File.ReadAllText(file);
        }

        /// <summary>An empty world: no chests, terminals, ghost or ground items, an empty backpack,
        /// the window closed, English, and every setting at its default.</summary>
        public Host Fresh()
        {
            if (InventoryGui.IsVisible()) Host.Gui.Hide();
            if (Host.Player.m_placementGhost) UnityEngine.Object.Destroy(Host.Player.m_placementGhost);
            foreach (var c in Host.Chests.Concat(Host.Terminals).Where(c => c)) UnityEngine.Object.Destroy(c.gameObject);
            foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) UnityEngine.Object.Destroy(d.gameObject);
            Host.Chests.Clear();
            Host.Terminals.Clear();
            Host.Player.GetInventory().m_inventory.Clear();
            Localization.instance.SetLanguage("English");
            foreach (var e in Host.Plugin.Config.Entries.ToList()) e.BoxedValue = e.DefaultValue;
            Host.Run("wait 2");
            Host.Run("screen");
            return Host;
        }

        /// <summary>Runs the example host in its own process, in a new folder (with that cfg file
        /// when given), and returns all it printed.</summary>
        public static string Process(string commands, string with = null, string cfg = null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "chestterminal-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            if (cfg != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "pellatia.ChestTerminal.cfg"), cfg);
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            if (with != null) { start.ArgumentList.Add("--with"); start.ArgumentList.Add(with); }
            using var p = System.Diagnostics.Process.Start(start);
            var error = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(commands.Replace(';', '\n') + "\n");
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(120_000), "the example host did not finish");
            Assert.Equal("", error.Result);
            Directory.Delete(dir, true);
            return output;
        }
    }

    [CollectionDefinition("world")]
    public class WorldCollection { }

    /// <summary>A test in the shared world, which it finds empty.</summary>
    [Collection("world")]
    public abstract class InWorld
    {
        protected readonly Host _host = World.Get().Fresh();

        /// <summary>Runs commands separated by ';' and returns all they printed.</summary>
        protected string Run(string commands) => string.Concat(commands.Split(';').Select(_host.Run));
    }
}
