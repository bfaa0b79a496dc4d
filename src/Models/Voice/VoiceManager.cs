/*
 * Serves a named pipe, voice-client, and toggles its connection. The first ConnectVoiceAsync call
 * waits for a client, shows a message box and sends one JSON line serialized from VoiceData. The
 * next call disconnects the pipe instead. The pipe server is created along with the VoiceManager.
 */
using Newtonsoft.Json;
using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace FenvaTia.NET.Models.Voice
{
    public class VoiceManager
    {
        private NamedPipeServerStream server = new NamedPipeServerStream("voice-client");
        private StreamWriter writer;
        public bool isConnected = false;

        public async Task<bool> ConnectVoiceAsync()
        {
            if (!isConnected)
            {
                VoiceData dataPackage = new VoiceData();
                await server.WaitForConnectionAsync();
                writer = new StreamWriter(server);
                MessageBox.Show("Connection Established");
                await writer.WriteLineAsync(JsonConvert.SerializeObject(dataPackage));
                // Flushes so the buffered line reaches the pipe client now rather than staying in
                // the StreamWriter.
                await writer.FlushAsync();
                isConnected = true;
                return true;
            }
            else
            {
                DisconnectVoice();
                isConnected = false;
                return false;
            }
        }

        public void DisconnectVoice()
        {
            server.Disconnect();
        }
    }

    public class VoiceData
    {
        public string type;
        public string message;

        public VoiceData()
        {
            type = "command";
            message = "talk";
        }
    }
}
