using System.Drawing;
using System.Windows.Forms;

namespace clSedApi
{
	/// <summary>
	/// Yes/No message box for the install and signature prompts.
	/// </summary>
	class tordalorMessagBox : Form
	{
		private Label _message = new Label();
		private Button _yes = new Button();
		private Button _no = new Button();

		/// <summary>
		/// tordalorMessagBox constructor
		/// </summary>
		public tordalorMessagBox()
		{
			Text = "Northwind Exchange Desktop";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(420, 150);
			_message.SetBounds(12, 12, 396, 90);
			_yes.SetBounds(252, 112, 75, 26);
			_yes.DialogResult = DialogResult.Yes;
			_no.SetBounds(333, 112, 75, 26);
			_no.DialogResult = DialogResult.No;
			Controls.AddRange(new Control[] { _message, _yes, _no });
			// Enter answers Yes and Escape answers No, through the DialogResult each button
			// carries.
			AcceptButton = _yes;
			CancelButton = _no;
		}

		/// <summary>
		/// Closing the window without a button answers No
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Any result but Yes, including None or Cancel from a title-bar close, becomes No, so
			// the caller gets only Yes or No.
			if (DialogResult != DialogResult.Yes)
				DialogResult = DialogResult.No;
			base.OnFormClosing(e);
		}

		/// <summary>
		/// Text shown
		/// </summary>
		public string Message
		{
			get { return _message.Text; }
			set { _message.Text = value; }
		}

		/// <summary>
		/// Caption of the button that closes with DialogResult.Yes
		/// </summary>
		public string Yes
		{
			get { return _yes.Text; }
			set { _yes.Text = value; }
		}

		/// <summary>
		/// Caption of the button that closes with DialogResult.No
		/// </summary>
		public string No
		{
			get { return _no.Text; }
			set { _no.Text = value; }
		}
	}
}
