/*
 * Runs a console host for the secure file store plug-in. It builds a SQLite data store from a
 * connection string and a schema script, gives it to the plug-in through an agent, and starts the
 * data store before the plug-in. Each line of standard input then becomes one call on the plug-in,
 * until input ends or a line reads quit. A command prints its result, or the type and message of
 * the exception it threw, so a failing command does not end the loop. Both plug-ins are stopped in
 * the reverse of their start order.
 */
using Torritix.Client.Framework;
using Torritix.TechHub.Common;
using Torritix.TechHub.DataManager;
using Torritix.TechHub.Sdk.Common.Identifiers;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.Example
{
    /// <summary>
    /// The host's part: it loads the data store and the plug-in, starts them, and runs the commands
    /// read from standard input against the plug-in.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            // The database stays in the root, outside SecureStore, whose untracked files the
            // cleanup deletes.
            Directory.CreateDirectory(KnownFolders.Root);
            // KnownFolders.Root comes from TECHHUB_DATA, or else from a TechHub folder under local
            // application data. The schema script is read from the program's own folder.
            var dataStore = new DataStorePlugin(
                $"Data Source={Path.Combine(KnownFolders.Root, "DataStore.db")}",
                Path.Combine(AppContext.BaseDirectory, "SecureFiles.sql"));
            // The agent holds only the data store, and the plug-in can find it there by type.
            var plugin = new SecureFileStorePlugin(new Agent(dataStore));
            var info = plugin.GetAgentPluginInfo();
            Console.WriteLine($"{info.PluginName} {info.PluginVersion}");
            // The handler is attached before either start call, so a state change raised while
            // starting is also printed.
            plugin.InitializationStateNotification += (s, e) => Console.WriteLine($"{info.PluginName}: {e.CurrentState}");
            dataStore.OnStartPlugin();
            plugin.OnStartPlugin();
            string? line;
            // Input ends when ReadLine gives null at end of stream, or on a line that reads quit
            // once trimmed.
            while ((line = Console.ReadLine()) is not null && line.Trim() != "quit")
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words)
                    {
                        // The first word is the command and the last word is the retention, and
                        // everything between them is the path, joined again with single spaces.
                        // "store my file.txt 60" stores "my file.txt" for 60 seconds. Runs of
                        // spaces inside a path shrink to one space, because empty entries were
                        // dropped. "store 60" leaves the path empty and falls through to the help
                        // text. double.Parse follows the current culture.
                        case ["store", .. var path, var seconds] when path.Length > 0:
                            // Each store uses a new random id, which is printed for use with the
                            // retrieve, remove and exists commands.
                            var fileId = new SecureFileId(Guid.NewGuid().ToString());
                            await plugin.StoreFileAsync(fileId, string.Join(' ', path), TimeSpan.FromSeconds(double.Parse(seconds)), CancellationToken.None);
                            Console.WriteLine(fileId);
                            break;
                        case ["retrieve", var id, var appId]:
                            var (targetPath, filename) = await plugin.RetrieveFileAsync(new SecureFileId(id), new ClientAppId(appId), CancellationToken.None);
                            Console.WriteLine($"{targetPath} {filename}");
                            break;
                        case ["remove", var id]:
                            await plugin.RemoveFileAsync(new SecureFileId(id), CancellationToken.None);
                            Console.WriteLine($"Removed {id}");
                            break;
                        case ["exists", var id]:
                            Console.WriteLine(await plugin.FileExistsAsync(new SecureFileId(id), CancellationToken.None));
                            break;
                        // A blank or all-space line splits to an empty array and prints nothing.
                        case []:
                            break;
                        default:
                            Console.WriteLine("Commands: store <path> <retention in seconds>, retrieve <id> <app id>, remove <id>, exists <id>, quit");
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A bad number, an unknown id and a plug-in error are all reported the same
                    // way, and the loop goes on.
                    Console.WriteLine($"{e.GetType().Name}: {e.Message}");
                }
            }
            plugin.OnStopPlugin();
            dataStore.OnStopPlugin();
        }
    }
}
