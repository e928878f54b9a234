using System;
using Nucleus_Library;

namespace Moskito_Library
{
    // Just a small class to make it easy to get texts with Localization.Keys as input
    public class Log : VtxUtils.Log
    {
        public void Append(Localization.Key key)
        {
            Append(Localization.Instance.GetText(key));
        }

        public void AppendLine(Localization.Key key)
        {
            Append(Localization.Instance.GetText(key) + "\r\n");
        }

        public void AppendLineFormat(Localization.Key key, params object[] args)
        {
            String template = Localization.Instance.GetText(key);            
            AppendFormat(template, args);
            Append("\r\n");
        }
    }
}
