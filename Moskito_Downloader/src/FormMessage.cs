/*
 * Shows a modal Retry/Cancel message over the main form and returns true only when the user
 * confirms. A call from another thread is passed to Program.Form through Invoke, then waits until
 * the static token, set when a FormMessage closes, goes up. The error-code overload picks
 * localized title and details text. When an exception is given, a details link enlarges the window
 * to show the exception's id, reason, message and stack trace.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using Moskito_Library;
using System.Text.RegularExpressions;

namespace Moskito_Downloader
{
	/// <summary>
	///This form shows generic messages to the user. It emulates the behavior
	///of MessageBox.Show, which is extended for internationalization support.
	///</summary>
	public partial class FormMessage : Form
	{
        /// <summary>
        /// Static, so it is shared by every FormMessage: FormClosed raises it and the waiting
        /// worker call lowers it.
        /// </summary>
        private static bool token;
        private MoskitoException exception;

		public static bool ShowMessage( string title, string details, MoskitoException exception )
		{
            //Verify we are on the UI thread
            if( Program.Form.InvokeRequired )
            {
                bool ret = false;
                // Invoke runs the nested call on the UI thread and blocks until that call returns,
                // so ret holds the user's answer.
                Program.Form.Invoke( ( MethodInvoker )( () => ret = ShowMessage( title, details, exception ) ) );
                while( !token ) System.Threading.Thread.Sleep( 0 );
                token = false;
                return ret;
            }

            FormMessage form = new FormMessage();
            form.labTitle.Text = title;
            
            //Regex removes new-lines
            form.labDetails.Text = Regex.Replace( details, @"\s+", " ", RegexOptions.Multiline ).Trim();
            form.exception = exception;
            
            DialogResult result = Tools.ShowModalDialogThreadSafe( form, Program.Form );

            // Only btnOk (captioned Retry) carries DialogResult.OK; Cancel and other ways of
            // closing return false.
            return result == DialogResult.OK;
		}

        public static bool ShowMessage( MoskitoException.ErrorCode code, MoskitoException exception )
        {
            String title = "";
            String details = "";
            switch( code )
            {
                case MoskitoException.ErrorCode.UnableToConnect:
                    title   = Localization.Instance.GetText( Localization.Key.Msg_UnableToConnect_Title );
                    details = Localization.Instance.GetText(Localization.Key.Msg_UnableToConnect_Details);
                    break;
                case MoskitoException.ErrorCode.CommunicationError:
                    title = Localization.Instance.GetText(Localization.Key.Msg_CommunicationError_Title);
                    details = Localization.Instance.GetText(Localization.Key.Msg_CommunicationError_Details);
                    break;
                case MoskitoException.ErrorCode.UnableToDetectDevice_Serial:
                    title = Localization.Instance.GetText(Localization.Key.Msg_UnableToDetectUsb_Title);
                    details = Localization.Instance.GetText(Localization.Key.Msg_UnableToDetectUsb_Details);
                    break;
            }
            // Any code not listed in the switch, UnableToDetectDevice_Usb included, shows an empty
            // title and details.
            return ShowMessage( title, details, exception );
        }

        void FormMessage_FormClosed( object sender, FormClosedEventArgs e )
        {
            token = true;
        }

        void linkDetails_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            // FullHeight brings the details box, which starts at y 292, into view. The link is
            // visible only when an exception was given, so exception is not null here.
            this.Height = FullHeight;
            this.textDetails.Text = "Id: " + this.exception.ErrorIdText + Environment.NewLine 
                + "Reason: " + this.exception.ReasonText + Environment.NewLine
                + "Exception: " + this.exception.Message + Environment.NewLine 
                + this.exception.StackTrace;            
        }

        private void FormMessage_Shown( object sender, EventArgs e )
        {
            linkDetails.Visible = ( this.exception != null );
            // DefaultHeight cuts the window off above the details box until the link is clicked.
            this.Height = DefaultHeight;
        }

        private void btnCancel_Click( object sender, EventArgs e )
        {

        }        
	}
}
