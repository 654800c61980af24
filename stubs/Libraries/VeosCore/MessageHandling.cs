// Stand-in for the outside library torneTec.Veos.Libraries.VeosCore (message handling); not the real product.
using System;
using System.Collections.Concurrent;
using System.IO;
using torneTec.Veos.Libraries.SimulationCore.Messages;

namespace torneTec.Veos.Libraries.VeosCore.MessageHandling
{
    public enum VeosMessageType { HybridDesk, RunTool, Core, VEOS }

    public enum Severity { None, Information, Warning, Error, Critical, Panic }

    public enum DialogFormat { DisplayOnly, Browse }

    public class VeosBaseMessageEventArgs(VeosMessageType messageType, VeosBaseMessage message) : EventArgs
    {
        public VeosMessageType MessageType { get; } = messageType;
        public VeosBaseMessage Message { get; } = message;
    }

    public class VeosMessageForwarder
    {
        public static VeosMessageForwarder Default { get; } = new VeosMessageForwarder();

        public event EventHandler<VeosBaseMessageEventArgs> MessageSubmitted;

        public void Submit(VeosMessageType messageType, VeosBaseMessage message) =>
            MessageSubmitted?.Invoke(this, new VeosBaseMessageEventArgs(messageType, message));
    }

    /// <summary>Message texts: templates from "*.txt" files of lines "main.sub=template" ({0}: the message's text);
    /// a message without a template shows its own text.</summary>
    public class MessageTextManager
    {
        private readonly ConcurrentDictionary<string, string> templates = new ConcurrentDictionary<string, string>();

        public static MessageTextManager Instance { get; } = new MessageTextManager();

        public void CollectMessages(string folderPath)
        {
            foreach (var file in Directory.Exists(folderPath) ? Directory.GetFiles(folderPath, "*.txt") : [])
            {
                foreach (var line in System.IO.File.ReadLines(file))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        templates[line.Substring(0, split).Trim()] = line.Substring(split + 1);
                    }
                }
            }
        }

        public string GetMessageText(VeosBaseMessage message) =>
            message == null ? string.Empty
            : templates.TryGetValue($"{message.MainModuleNumber}.{message.SubModuleNumber}", out var template) ? string.Format(template, message.Text)
            : message.Text ?? string.Empty;
    }
}
