/*
 * Builds one ServerProgram per stack part, each reading its executable, arguments and port through
 * lambdas over the current config field, so replacing Config changes what the fixed programs read.
 * Assigning Config rebuilds the world list and its realm map together. All, StartOrder and
 * StopOrder recompute from that state on each enumeration.
 */
using System.Collections.Generic;
using System.Linq;

namespace ForeverLauncher;

public sealed class LocalServer
{
    public readonly ServerProgram Mysql;
    public readonly ServerProgram Bnet;
    public readonly ServerProgram Web;
    public readonly ServerProgram Bot;

    public readonly List<ServerProgram> Worlds = new();
    public readonly Dictionary<ServerProgram, RealmServerConfig> WorldRealms = new();

    public bool HasWeb => !string.IsNullOrEmpty(config.WebExe);
    public bool HasBot => !string.IsNullOrEmpty(config.BotExe);

    public LocalServer()
    {
        Mysql = new("MySQL", () => config.MysqlExe, () => config.MysqlArgs, 60, () => config.MysqlPort);
        Bnet = new("bnetserver", () => config.BnetExe, () => "", 20, null);
        Web = new("Website", () => config.WebExe, () => config.WebArgs, 15, () => config.WebPort);
        Bot = new("Discord bot", () => config.BotExe, () => config.BotArgs, 20, () => config.BotPort);

        // Runs the setter on the default config, so Worlds already holds one world server before
        // any config is assigned.
        Config = config;
    }

    private LocalConfig config = new();
    public LocalConfig Config
    {
        get => config;
        set
        {
            config = value ?? new();

            // A null or empty realm list becomes a single default realm, so at least one world
            // server always exists.
            if (config.Realms == null || config.Realms.Count == 0)
            {
                config.Realms = new List<RealmServerConfig> { new() };
            }

            Worlds.Clear();
            WorldRealms.Clear();
            foreach (var realm in config.Realms)
            {
                // The lambdas capture this iteration's realm, so each world reads its own Config
                // path and Port; an empty path gives empty arguments.
                ServerProgram world = new($"worldserver ({realm.Name})", () => config.WorldExe, () => string.IsNullOrEmpty(realm.Config) ? "" : "-c \"" + realm.Config + "\"", 90, () => realm.Port);
                Worlds.Add(world);
                WorldRealms[world] = realm;
            }
        }
    }

    public IEnumerable<ServerProgram> All => new[] { Mysql, Bnet }.Concat(Worlds).Concat(HasWeb ? new[] { Web } : new ServerProgram[0]).Concat(HasBot ? new[] { Bot } : new ServerProgram[0]);

    public IEnumerable<ServerProgram> StartOrder
    {
        get
        {
            var level1 = (HasBot && Bot.Configured) ? new[] { Bot } : new ServerProgram[0];

            var level2 = new[] { Mysql, Bnet }.Where(p => p.Configured);

            // WorldRealms[w] never misses, because the setter adds every world to both
            // collections.
            var level3 = Worlds.Where(w => w.Configured && WorldRealms[w].Enabled);

            var level4 = (HasWeb && Web.Configured) ? new[] { Web } : new ServerProgram[0];

            return level1.Concat(level2).Concat(level3).Concat(level4);
        }
    }

    /// <summary>
    /// Stopping ignores HasWeb, HasBot and Configured, and stops worlds in reverse of their
    /// configured order.
    /// </summary>
    public IEnumerable<ServerProgram> StopOrder =>
        new[] { Web }
            .Concat(Worlds.AsEnumerable().Reverse())
            .Concat(new[] { Bnet, Mysql, Bot });
}
