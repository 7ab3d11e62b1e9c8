// The start: the stand-in game loads the mod folder as Everest does, enters a level and plays it
// from commands typed one a line, printing what each frame shows and plays.
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;
using static System.FormattableString;

public static class Program
{
    private static readonly Engine Game = new();
    private static TimeSpan time;

    public static void Main()
    {
        Start(Directory.GetCurrentDirectory());
        for (var line = Console.ReadLine(); line is not null; line = Console.ReadLine())
        {
            Console.WriteLine(Command(line));
        }

        Stop();
    }

    public static void Start(string modDir)
    {
        Audio.System = new FMOD.Studio.System();
        Everest.Loader.LoadDir(modDir);
        Engine.Scene = Populate(new Level());
    }

    public static void Stop()
    {
        Everest.Modules.ForEach(module => module.Unload());
        Everest.Modules.Clear();
    }

    public static string Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "pause" or "unpause" when Engine.Scene is Level level:
                level.Paused = words[0] == "pause";
                break;
            case "level":
                Engine.Scene = Populate(new Level());
                break;
            case "menu":
                Engine.Scene = Populate(new Scene());
                break;
            case "volume":
                // Writes the number as given, with no clamp to its SettingRange, which Everest's
                // Mod Options slider keeps to.
                Everest.Modules.ForEach(module => module._Settings.GetType().GetProperty("Volume")?.SetValue(module._Settings, int.Parse(words[1])));
                return $"volume {words[1]}";
            case "options":
                return Options();
            case { } name when Enum.TryParse<Keys>(name, out var key):
                MInput.Next.Add(key);
                break;
            case { } name when Enum.TryParse<Buttons>(name, out var button):
                MInput.Next.Add(button);
                break;
        }

        return Frame();
    }

    /// <summary>
    /// The engine's update, then the render; shows the time, the music and each quad drawn, from its first corner to its last.
    /// </summary>
    public static string Frame(double seconds = 1d / 60)
    {
        var elapsed = TimeSpan.FromSeconds(seconds);
        time += elapsed;
        Game.Update(new GameTime(time, elapsed));
        Draw.SpriteBatch.Screen.Clear();
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred);
        Engine.Scene.Entities.RenderExcept();
        Draw.SpriteBatch.End();
        var channel = Audio.System?.LowLevel.Channels.LastOrDefault(channel => !channel.Stopped);
        var music = channel is null ? "none" : Invariant($"{(channel.Paused ? "paused" : "playing")} at {channel.Volume}");
        var quads = Draw.SpriteBatch.Screen.Select(quad => Invariant($" ({quad[0].X:0.###}, {quad[0].Y:0.###})-({quad[3].X:0.###}, {quad[3].Y:0.###})"));
        return Invariant($"{time.TotalSeconds:0.000}s music {music}, drawn{string.Concat(quads)}");
    }

    /// <summary>
    /// Each mod's section of Mod Options: its title, then each setting's name and value.
    /// </summary>
    public static string Options()
    {
        var lines = new List<string>();
        foreach (var settings in Everest.Modules.Select(module => module._Settings))
        {
            lines.Add(Dialog.Clean(settings.GetType().GetCustomAttribute<SettingNameAttribute>()?.Name));
            foreach (var property in settings.GetType().GetProperties())
            {
                var range = property.GetCustomAttribute<SettingRangeAttribute>();
                lines.Add($"  {Dialog.Clean(property.GetCustomAttribute<SettingNameAttribute>()?.Name ?? property.Name)}: " + property.GetValue(settings) switch
                {
                    ButtonBinding binding => $"{string.Join(", ", binding.Keys)} / {string.Join(", ", binding.Buttons)}",
                    var value => range is null ? $"{value}" : $"{value} ({range.Min} to {range.Max})"
                });
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Adds a box with a hitbox, and one without a collider.
    /// </summary>
    private static T Populate<T>(T scene) where T : Scene
    {
        scene.Entities.Add(new Box(10, 40, 20, 10) { Collider = new Hitbox() });
        scene.Entities.Add(new Box(40, 40, 20, 10));
        return scene;
    }

    private class Box(float x, float y, float width, float height) : Entity
    {
        public override void Render() => Draw.SpriteBatch.Draw(x, y, width, height);
    }
}
