/*
 * Runs the test suite as a console program: it sets up scripting, loads game resources and a map,
 * then runs built-in and script-defined tests through one TestRecords tally. Script tests are
 * found by name: Bindings.json holds a JSON array of strings, each looked up in the shared script
 * scope as a Func<Result>. After the summary it writes four save files, prints elapsed time and
 * memory use, and waits for Enter.
 */
using Empires.Core;
using Empires.Core.Event;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;

namespace Empires.Test
{
    static class Program
    {
        static public void Main(string[] args)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            Game.ReadOptions("Assets");
            GameResources.InitScripting();
            GameResources.LoadScriptAssembly("EmpiresTest");
            // Imports the test namespace into the script scope that the binding names are later
            // read from, so script code can reach these types; this has to follow loading the
            // EmpiresTest assembly.
            GameResources.ScriptEngine.Execute("from Empires.Test import *", GameResources.ScriptScope);

            GameResources.LoadAllResources(@".\Assets");
            GameResources.LoadAllResources(@".\Assets\Test");
            Manager.RegisterFiles(@".\Assets");

            // Victory conditions and speed are fetched by name, so both LoadAllResources calls
            // must come first.
            Game.AddVictoryCondition(NamedResource<VictoryCondition>.Obtain("Domination"));
            Game.AddVictoryCondition(NamedResource<VictoryCondition>.Obtain("Conquest"));
            Game.Speed = NamedResource<Speed>.Obtain("Normal");

            Game.CreateUniverse();
            Game.Universe.LoadMap("Assets", "3");

            TestRecords tests = new TestRecords();

            tests.Test(Tests.TWorldMap.CircularAdjust, "CircularAdjust");
            tests.Test(Tests.TWorldMap.FlatAdjust, "FlatAdjust");

            tests.Test(Tests.TTechnologyReqTree.JSONDeserialize, "TechnologyReqTree.Deserialize");

            using (StreamReader scriptReader = File.OpenText(@".\Assets\Test\Scripts\Bindings.json"))
            using (JsonTextReader bindingsReader = new JsonTextReader(scriptReader))
            {
                JArray bindings = JArray.Load(bindingsReader);
                foreach (JToken token in bindings)
                {
                    string name = (string)token;
                    // TestRecords counts a null delegate as not implemented instead of failed.
                    tests.Test(GameResources.ScriptScope.GetVariable<Func<Result>>(name), name);
                }
            }

            // Stopped before the summary and the saves, so the time shown covers setup and tests
            // only.
            stopwatch.Stop();

            tests.PrintDetails();

            Game.Save("Save.detailed.indented.json", Formatting.Indented, SerializeLevel.Detailed, CompressionLevel.NoCompression);
            Game.Save("Save.minimum.unindented.json", Formatting.None, SerializeLevel.Minimum, CompressionLevel.NoCompression);
            Game.Save("Save.detailed.compressed.json", Formatting.Indented, SerializeLevel.Detailed, CompressionLevel.Optimal);
            Game.Save("Save.minimum.compressed.json", Formatting.Indented, SerializeLevel.Minimum, CompressionLevel.Optimal);

            Console.WriteLine();
            // Milliseconds are divided by 1000.0, e.g. 2500 ms prints 2.5s; memory bytes are
            // likewise divided by 1024.0 to give KB.
            Console.WriteLine("Time Taken: " + stopwatch.ElapsedMilliseconds / 1000.0 + "s");
            Console.WriteLine("WorkingSet64: " + Process.GetCurrentProcess().WorkingSet64 / 1024.0 + " KB");
            Console.WriteLine("PrivateMemorySize64: " + Process.GetCurrentProcess().PrivateMemorySize64 / 1024.0 + " KB");

            Console.WriteLine();

            Console.WriteLine("Press enter to finish...");
            Console.ReadLine();
        }
    }
}
