/*
 * Checks that a connected device answers a version query with the expected product ID and at least
 * a required firmware version. RunUnsafe connects through the firmware channel, sends the query
 * and waits for a reply. It then hands the whole reply text to checkProductId and
 * checkMinimumSwVersion, and each of these tries two reply layouts in turn. A mismatch, or a reply
 * that is missing or too short, ends the step with a MoskitoException, while an abort at any
 * checkpoint returns quietly. The channel is closed on every exit, and each check runs only when
 * DeviceType or MinimumSwVersion is non-empty.
 */
using System;
using VtxUtils;
using System.Text.RegularExpressions;

namespace Moskito_Library
{
    public class DeviceChecker : DownloadStep
    {
        public string DeviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                _deviceType = value;
            }
        }

        public string MinimumSwVersion
        {
            get
            {
                return _minimumSwVersion;
            }
            set
            {
                _minimumSwVersion = value;
            }
        }

        /// <summary>
        /// An empty value skips the product check entirely.
        /// </summary>
        private string _deviceType = "";
        /// <summary>
        /// An empty value skips the version check; otherwise the reply's version must compare as
        /// equal or newer by MoskitoVersionCompare.
        /// </summary>
        private string _minimumSwVersion = "";

        public DeviceChecker()
        {
            // Matches the four ProgressStep increments on the success path: connected, query sent,
            // reply arrived, and finished.
            this.ProgressStepCount = 4;
            this.ProgressWeight = 5.0f;
        }

        protected override void RunUnsafe()
        {
            Log.AppendLine( Localization.Key.Download_DeviceChecker );
            Log.AppendLine( Localization.Key.Download_DeviceChecker_Underline );

            // Declared outside the try so the finally can close whatever ConnectFirmware opened,
            // even when a later step throws.
            MoskitoChannel channel = null;

            try {
                bool connectResult = MoskitoApplicationDownloader.ConnectFirmware( out channel );
                if( !connectResult )
                {
                    // A failed connect caused by an abort is not reported as an error.
                    if( VtxUtils.Interface.DownloadAborted ) return;

                    MoskitoException me = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect );
                    me.Parameters.Add( MoskitoComm.PortName );
                    throw me;
                }

                if( VtxUtils.Interface.DownloadAborted ) return;

                // Connection established.
                ProgressStep++;

                // Send device check command
                channel.SendCommand(">SYS;VERS\r");

                if( VtxUtils.Interface.DownloadAborted ) return;

                ProgressStep++;

                // Polls for up to six seconds, or until an abort, for a reply of at least 10
                // bytes; the loop spins without sleeping.
                AlarmClock alarmClock = AlarmClock.WillRingIn(6).Seconds.And.RingsWhenDownloadAborted;
                while(!alarmClock.Rang())
                {
                    if(channel.BytesToRead >= 10)
                    {
                        break;
                    }
                }

                if( VtxUtils.Interface.DownloadAborted ) return;

                // Checked again because the loop also ends when the alarm rings; fewer than 10
                // bytes by then is reported as UnableToConnect.
                if(channel.BytesToRead >= 10)
                {
                    // The first 10 bytes only show that a reply has started; the pause lets the
                    // rest arrive before ReadExisting takes everything buffered.
                    VtxUtils.Interface.Sleep(400);
                    
                    ProgressStep++;

                    if( VtxUtils.Interface.DownloadAborted ) return;

                    string buf = channel.ReadExisting();

                    // Check for device type, taking a possible wildcard (*) in DeviceType into account.
                    if( ( DeviceType != "" ) &&
                        ( !checkProductId(buf, @"\""PROD\""[ \t]*\,[ \t]*\""", "\"") &&          // Starting with version 0.9 of the moskito firmware
                          !checkProductId(buf, @"PRODUCT:[ \t]*""", @"""") ) )                  // Starting with version 1.0 of the moskito firmware
                    {
                        throw new MoskitoException( MoskitoException.ErrorCode.DeviceTypeMismatched );
                    }


                    // Check for minimum SW version.
                    if( ( MinimumSwVersion != "" ) &&
                        ( !checkMinimumSwVersion(buf, "\"SW\",\"", "\"") &&                     // Starting with version 0.9 of the moskito firmware
                          !checkMinimumSwVersion(buf, "SOFTWARE:\"", "\"") ) )                  // Starting with version 1.0 of the moskito firmware
                    {
                        MoskitoException me = new MoskitoException( MoskitoException.ErrorCode.BadMoskitoFirmwareVersion );
                        // The found-version parameter is "---" because this point is reached only
                        // when neither layout's opener was in the reply, so no version was read.
                        me.Parameters.Add( "---" );
                        me.Parameters.Add( MinimumSwVersion );
                        throw me;
                    }

                    Log.AppendLine( Localization.Key.Download_DeviceChecker_Passed );
                    Log.AppendLine("");
                }
                else
                {
                    MoskitoException me = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect );
                    me.Parameters.Add( channel.PortName );
                    throw me;
                }
            }
            finally
            {
                if( channel != null && channel.IsOpen )
                    channel.Close();
            }

            // Reached only when the reply passed both checks; the early abort returns skip this
            // last increment.
            ProgressStep++;
        }


        /// <summary>
        /// Returns true when a is the same as b or newer. Each string is split into major, minor
        /// and patch numbers, a suffix of a/b/dots, and a trailing number, and the five parts are
        /// compared left to right until one differs. For example "1.2.3b4" against "1.2.3" ties on
        /// 1, 2 and 3. The suffix "b" then scores -100 against 0 for no suffix, so the result is
        /// false and a beta ranks below its release. A string that does not match the pattern has
        /// empty groups and compares as 0.0.0.
        /// </summary>
        public static bool MoskitoVersionCompare( string a, string b )
        {
            string pattern = @"(\d*)\.(\d*)\.(\d*)([abAB\.]*)(\d*)";

            Match m1 = Regex.Match(a, pattern);
            Match m2 = Regex.Match(b, pattern);

            for(int i = 1; i < 6; i++)
            {
                int va = GroupAsNum( m1.Groups[i] ); 
                int vb = GroupAsNum( m2.Groups[i] ); 

                if(va > vb)
                {
                    return true; // a is higher
                }
                else if(va < vb)
                {
                    return false; // b is higher
                }
            }

            return true; // versions are equal
        }


        private static int GroupAsNum(Group g)
        {
            if(g.Value == "" || g.Value == ".")
                return 0;
            if(g.Value == "A" || g.Value == "a")
                return -1000;
            if(g.Value == "B" || g.Value == "b")
                return -100;
            int n;
            if(Int32.TryParse(g.Value, out n))
                return n;

            return -1;
        }


        /// <summary>
        /// Returns false only when the opener regex does not occur in buf, which lets the caller
        /// try the next layout. When the opener is found, the product ID is the text from the end
        /// of the first match to the next closer, and any mismatch throws instead of returning
        /// false.
        /// </summary>
        private bool checkProductId(string buf, string productIdOpener, string productIdCloser)
        {
            MatchCollection mc = Regex.Matches(buf, productIdOpener);
            if( mc.Count == 0 )
                return false;

            // m1 is the first character after the opening quote; the search for the closer starts
            // one past it.
            int m1 = mc[0].Index + mc[0].Length;
            int m2 = buf.IndexOf(productIdCloser, m1+1);
            // A missing closing quote after the opener means the reply is cut off, and that also
            // counts as a mismatch.
            if( m2 < m1 )
                throw new MoskitoException( MoskitoException.ErrorCode.DeviceTypeMismatched );
            string deviceType = buf.Substring( m1, m2 - m1 );

            // A DeviceType that starts with '*' accepts the product IDs ending in the rest of it, one
            // that ends with '*' those starting with the rest of it. Otherwise the match must be
            // exact.
            if( deviceType != this._deviceType &&
                !( this._deviceType.StartsWith("*") && deviceType.EndsWith(this._deviceType.TrimStart('*')) ) &&
                !( this._deviceType.EndsWith("*") && deviceType.StartsWith(this._deviceType.TrimEnd('*')) ) )
            {
                // With DeviceType "*200", an ID "AB200" passes the suffix test; with "AB*", the
                // same ID passes the prefix test; with "AB200", only an exact match passes.
                throw new MoskitoException( MoskitoException.ErrorCode.DeviceTypeMismatched );
            }

            return true;
        }


        /// <summary>
        /// Follows the pattern of checkProductId, but the opener is a plain string. False means
        /// that layout is absent. A missing closer throws with "---" as the found version, and a
        /// version older than MinimumSwVersion throws with the version that was read.
        /// </summary>
        private bool checkMinimumSwVersion(string buf, string minSwOpener, string minSwCloser)
        {
            if(buf.IndexOf(minSwOpener) < 0) // WORKAROUND: Moskito FW 1.0 can start with version = 0.0.0a!!
            {
                return false;
            }
            int m1 = buf.IndexOf(minSwOpener) + minSwOpener.Length;
            int m2 = buf.IndexOf(minSwCloser, m1+1);
            if( m2 < m1 )
            {
                MoskitoException me = new MoskitoException( MoskitoException.ErrorCode.BadMoskitoFirmwareVersion );
                me.Parameters.Add( "---" );
                me.Parameters.Add( MinimumSwVersion );
                throw me;
            }
            // With the opener SOFTWARE:" and reply text SOFTWARE:"1.0.2", m1 points at '1' and m2
            // at the closing quote, giving "1.0.2".
            string versionString = buf.Substring( m1, m2 - m1 );

            if( !MoskitoVersionCompare(versionString, this.MinimumSwVersion) )
            {
                MoskitoException me = new MoskitoException( MoskitoException.ErrorCode.BadMoskitoFirmwareVersion );
                me.Parameters.Add( versionString );
                me.Parameters.Add( MinimumSwVersion );
                throw me;
            }

            return true;
        }
    }
}
