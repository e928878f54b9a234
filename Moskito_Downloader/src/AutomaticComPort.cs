/*
 * Turns a menu item into a single-choice port picker. Initialize fills its drop-down with a fixed
 * "USB" entry followed by the serial port names found, and clicking an entry checks it and
 * unchecks all others. PortName reads the checked entry's text and, when set, checks the entry
 * whose text matches.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using VtxUtils;
using System.ComponentModel;

namespace Moskito_Downloader
{
    [DesignerCategory( "" )]
    public class AutomaticComPort : ToolStripMenuItem
    {
        /// <summary>
        /// Call once, before PortName is used. A second call appends another full set of entries,
        /// and the setter indexes the first entry, which throws while the list is still empty.
        /// </summary>
        public void Initialize()
        {
            List<string> portNames = new List<string>();
            portNames.Add( "USB" );
            portNames.AddRange( SerialPortUtils.GetPortNames() );

            foreach( string portName in portNames )
            {
                ToolStripMenuItem item = new ToolStripMenuItem();
                item.Text = portName;
                item.Click += ( sender, e ) =>
                               {
                                   foreach( ToolStripMenuItem menuItem in DropDownItems )
                                   {
                                       menuItem.Checked = false;
                                   }

                                   item.Checked = true;
                               };

                DropDownItems.Add( item );
            }

            ( (ToolStripMenuItem)DropDownItems[0] ).Checked = true;
            Localization.Instance.RegisterControl( this, Localization.Key.Port );
        }

        public string PortName
        {
            get
            {
                foreach( ToolStripMenuItem item in DropDownItems )
                {
                    if( item.Checked )
                    {
                        return item.Text;
                    }
                }

                // Returned when no entry is checked.
                return "USB";
            }
            set
            {
                // For a value not in the list, for example "COM9" when only COM1 exists, every
                // entry is unchecked by the loop and then the first entry, "USB", is checked.
                bool found = false;
                foreach( ToolStripMenuItem item in DropDownItems )
                {
                    item.Checked = item.Text == value;
                    if( item.Checked )
                    {
                        found = true;
                    }
                }

                if( !found )
                {
                    ( (ToolStripMenuItem)DropDownItems[0] ).Checked = true;
                }
            }
        }
    }
}
