using System;
using System.Text;

namespace VtxUtils
{
    /// <summary>
    /// Text log written by worker threads and read by the UI: PackToString hands out what was
    /// appended since its last call.
    /// </summary>
    public class Log
    {
        private readonly StringBuilder _pending = new StringBuilder();

        public void Append(string text)
        {
            lock (_pending)
            {
                _pending.Append(text);
            }
        }

        public void AppendFormat(string format, params object[] args)
        {
            Append(String.Format(format, args));
        }

        public void AppendLine(string text)
        {
            Append(text + "\r\n");
        }

        public void AppendLineFormat(string format, params object[] args)
        {
            Append(String.Format(format, args) + "\r\n");
        }

        public string PackToString()
        {
            lock (_pending)
            {
                string text = _pending.ToString();
                _pending.Length = 0;
                return text;
            }
        }
    }
}
