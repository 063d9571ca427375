using System.Diagnostics;
using System.Net.Http;
using System.Text;
using DORLERIA.Shell;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The Chat server as the program starts it, on its own folders and port, and the commands
    /// posted to it. <see cref="Run"/> runs it in this process; <see cref="StartProcess"/> as a
    /// second program of its own, for jobs between two users.
    /// </summary>
    internal class ChatProgram
    {
        public readonly string Dir = Directory.CreateTempSubdirectory().FullName;

        public readonly int Port = ShellTests.FreePort();

        private readonly HttpClient _client = new HttpClient();

        public string Location => "http://127.0.0.1:" + Port + "/";

        private string[] Settings(string[] more)
        {
            return new[] { "ServerClass=ChatServer", "ServerPort=" + Port, "ContainerLocation=" + Path.Combine(Dir, "ws"),
                "SettingsDirectory=" + Path.Combine(Dir, "settings"), "SecurityDirectory=" + Path.Combine(Dir, "security"),
                "LocalCacheDirectory=" + Path.Combine(Dir, "cache") }.Concat(more).ToArray();
        }

        /// <summary>
        /// Starts the program with the settings, runs the check while it serves, then ends it.
        /// </summary>
        public Task Run(Func<Task> check, params string[] settings)
        {
            return ChatServerTests.RunProgram(async () =>
            {
                await ChatServerTests.Get(_client, Location);
                await check();
            }, Settings(settings));
        }

        /// <summary>
        /// Starts the program in a process of its own; disposing the result types exit and waits.
        /// </summary>
        public async Task<IAsyncDisposable> StartProcess(params string[] settings)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(typeof(DORLERIAShellProgram).Assembly.Location);
            foreach (string setting in Settings(settings))
            {
                start.ArgumentList.Add(setting);
            }
            Process process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await ChatServerTests.Get(_client, Location);
            return new Running(process);
        }

        private class Running : IAsyncDisposable
        {
            private readonly Process _process;

            public Running(Process process)
            {
                _process = process;
            }

            public async ValueTask DisposeAsync()
            {
                _process.StandardInput.WriteLine("exit");
                _process.StandardInput.Close();
                await _process.WaitForExitAsync();
                Assert.Equal(0, _process.ExitCode);
            }
        }

        /// <summary>
        /// Posts the command (its type name without namespace) and gives the result; a failed one
        /// must say so.
        /// </summary>
        public async Task<JObject> Post(string type, object command, bool failed = false)
        {
            JObject body = JObject.FromObject(command);
            body.AddFirst(new JProperty("$type", type.Contains('.') ? type : "Applications.Chat.Data." + type));
            HttpResponseMessage response = await _client.PostAsync(Location, new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            JObject result = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.True((failed ? 1 : 0) == (int)result["Status"], result.ToString());
            return result;
        }

        public static JToken Item(JObject result, string type)
        {
            return result["Items"].Single(i => ((string)i["$type"]).EndsWith("." + type));
        }
    }
}
