// Replacement for the companion application, which is not on these machines: it creates the named
// buffers and events that the plug-in opens, hands it a payload and reads its answer. Under Mono
// named maps and events are shared within one process only, so it runs in its caller's process.
using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace Companion
{
    public sealed class CompanionApplication : IDisposable
    {
        const int BUFFER_OUT_CAPACITY = 16 * 1024 * 1024;
        static readonly string[] event_names = { "CE_PLUGIN_REQUEST_CHANGING", "CE_PLUGIN_CHANGED", "CE_PLUGIN_CHANGED_WRONG" };

        readonly MemoryMappedFile buffer_in = MemoryMappedFile.CreateNew("CE_BUFFER_IN", sizeof(int));
        readonly MemoryMappedFile buffer_out = MemoryMappedFile.CreateNew("CE_BUFFER_OUT", BUFFER_OUT_CAPACITY);
        readonly EventWaitHandle[] events = Array.ConvertAll(event_names, name => new EventWaitHandle(false, EventResetMode.AutoReset, name));

        // The payload goes out as an Int32 byte count at offset 0 followed by its UTF-8 bytes.
        public void Send(string payload)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            using (MemoryMappedViewAccessor accessor = buffer_out.CreateViewAccessor())
            {
                accessor.Write(0, bytes.Length);
                accessor.WriteArray(sizeof(int), bytes, 0, bytes.Length);
            }
        }

        // The name of the event that the plug-in signalled, or null when none is within the time
        // given, with the ID of the component that the plug-in wrote before signalling.
        public string WaitSignal(int milliseconds, out int component_id)
        {
            component_id = 0;
            int index = WaitHandle.WaitAny(events, milliseconds);
            if (index == WaitHandle.WaitTimeout)
                return null;
            using (MemoryMappedViewAccessor accessor = buffer_in.CreateViewAccessor())
                component_id = accessor.ReadInt32(0);
            return event_names[index];
        }

        public void Dispose()
        {
            buffer_in.Dispose();
            buffer_out.Dispose();
            foreach (EventWaitHandle signal in events)
                signal.Dispose();
        }
    }
}
