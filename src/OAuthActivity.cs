/*
 * Dialog that drives an OAuth login: it requests temporary credentials, opens the authorization
 * URL in the browser, then polls for the token every ten seconds until it succeeds or two minutes
 * pass. The OAuth object and display name come from static fields read by the constructor. Its
 * Authorization and Authorized events feed back into the dialog, which refreshes labels and
 * buttons from the OAuth state. The outcome is reported through the static OAuthResultEvent before
 * the form closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Galvira.AppBase;
using Galvira.Util;

namespace Galvira
{
	public class OAuthActivity : Form
	{
		// Konstanten
		const string LOGTAG = "OAuthActivity";

		// Parameter
		public static OAuth OAuthParam = null;
		/// <summary>
		/// Both parameters must be set before construction, because the constructor reads them
		/// once.
		/// </summary>
		public static string OAuthNameParam = null;

		// Attribute
		private OAuth m_aOAuth;
		private string m_sOAuthName;
		private string m_sAppName;
		private Label m_aStatusLabel;
		private Button m_aActionButton;
		private Button m_aDeleteButton;
		private Button m_aOKButton;
		private Button m_aCancelButton;
		private ProgressBar m_aProgressDialog;
		/// <summary>
		/// Chooses whether a callback URL is sent. The constructor already starts the first
		/// request, so that request sees the default false.
		/// </summary>
		public bool m_bUseOAuthCallback;

		/// <summary>
		/// Ten-second poll timer; m_nCheckStart is the tick count when the browser was opened, and
		/// LOGIN_TIMEOUT is 120000 ms, or two minutes.
		/// </summary>
		private System.Timers.Timer m_aAuthTimer;
		private int m_nCheckStart;
		private const int LOGIN_TIMEOUT = 120000;

		/// <summary>
		/// Static, so subscribers receive results from every instance.
		/// </summary>
		public static event EventHandler<OAuthResultEventArgs> OAuthResultEvent;

		// Funktionen
		public OAuthActivity()
		{
			m_aOAuth = OAuthParam;
			m_sOAuthName = OAuthNameParam;
			m_sAppName = App.Singleton.Manifest.AppFullName;

			// Creates the controls and subscribes to the OAuth events before the flow starts.
			OnCreate();

			m_aAuthTimer = new System.Timers.Timer();
			m_aAuthTimer.Interval = 10000;
			m_aAuthTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.AuthTimer_Elapsed);

			// Starts the flow at once, as if the action button had been clicked.
			ActionButton_Click(null, null);
		}

		/// <summary>
		/// System.Timers.Timer raises this on a thread-pool thread, so UI work goes through Invoke
		/// while the form is visible. Stopping first keeps one token request in flight per tick.
		/// </summary>
		private void AuthTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
		{
			m_aAuthTimer.Stop();
			m_aOAuth.RequestToken(null);
			if (this.Visible)
				this.Invoke(new MethodInvoker(this._UpdateState));
			else
				this._UpdateState();
		}

		protected void OnCreate()
		{
			InitializeComponent();
			m_aOAuth.Authorization += new AsyncCompletedEventHandler(this.OAuth_Authorization);
			m_aOAuth.Authorized += new AsyncCompletedEventHandler(this.OAuth_Authorized);
		}

		private void InitializeComponent()
		{
			this.m_aStatusLabel = new System.Windows.Forms.Label();
			this.m_aOKButton = new System.Windows.Forms.Button();
			this.m_aCancelButton = new System.Windows.Forms.Button();
			this.m_aActionButton = new System.Windows.Forms.Button();
			this.m_aDeleteButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// m_aStatusLabel
			// 
			this.m_aStatusLabel.AutoSize = true;
			this.m_aStatusLabel.Location = new System.Drawing.Point(12, 9);
			this.m_aStatusLabel.Name = "m_aStatusLabel";
			this.m_aStatusLabel.Size = new System.Drawing.Size(35, 13);
			this.m_aStatusLabel.TabIndex = 0;
			this.m_aStatusLabel.Text = "label1";
			// 
			// m_aOKButton
			// 
			this.m_aOKButton.Location = new System.Drawing.Point(289, 126);
			this.m_aOKButton.Name = "m_aOKButton";
			this.m_aOKButton.Size = new System.Drawing.Size(75, 23);
			this.m_aOKButton.TabIndex = 1;
			this.m_aOKButton.Text = "OK";
			this.m_aOKButton.UseVisualStyleBackColor = true;
			this.m_aOKButton.Click += new System.EventHandler(this.OKButton_Click);
			// 
			// m_aCancelButton
			// 
			this.m_aCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.m_aCancelButton.Location = new System.Drawing.Point(370, 126);
			this.m_aCancelButton.Name = "m_aCancelButton";
			this.m_aCancelButton.Size = new System.Drawing.Size(75, 23);
			this.m_aCancelButton.TabIndex = 2;
			this.m_aCancelButton.Text = "Abbrechen";
			this.m_aCancelButton.UseVisualStyleBackColor = true;
			this.m_aCancelButton.Click += new System.EventHandler(this.CancelButton_Click);
			// 
			// m_aActionButton
			// 
			this.m_aActionButton.Location = new System.Drawing.Point(139, 126);
			this.m_aActionButton.Name = "m_aActionButton";
			this.m_aActionButton.Size = new System.Drawing.Size(75, 23);
			this.m_aActionButton.TabIndex = 3;
			this.m_aActionButton.Text = "ActionButton";
			this.m_aActionButton.UseVisualStyleBackColor = true;
			this.m_aActionButton.Click += new System.EventHandler(this.ActionButton_Click);
			// 
			// m_aDeleteButton
			// 
			this.m_aDeleteButton.Location = new System.Drawing.Point(139, 97);
			this.m_aDeleteButton.Name = "m_aDeleteButton";
			this.m_aDeleteButton.Size = new System.Drawing.Size(75, 23);
			this.m_aDeleteButton.TabIndex = 4;
			this.m_aDeleteButton.Text = "DeleteButton";
			this.m_aDeleteButton.UseVisualStyleBackColor = true;
			this.m_aDeleteButton.Click += new System.EventHandler(this.DeleteButton_Click);
			// 
			// OAuthActivity
			// 
			this.AcceptButton = this.m_aOKButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.m_aCancelButton;
			this.ClientSize = new System.Drawing.Size(457, 161);
			this.Controls.Add(this.m_aDeleteButton);
			this.Controls.Add(this.m_aActionButton);
			this.Controls.Add(this.m_aCancelButton);
			this.Controls.Add(this.m_aOKButton);
			this.Controls.Add(this.m_aStatusLabel);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = LOGTAG;
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Quatetec Passwort Manager";
			this.ResumeLayout(false);
			this.PerformLayout();

			StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			ShowInTaskbar = false;
			this.Top = -1000;
		}

		/// <summary>
		/// Stops polling, cancels any pending OAuth request and unsubscribes, so late events do not
		/// reach a closed form.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			m_aAuthTimer.Stop();
			m_aAuthTimer.Dispose();
			m_aOAuth.Cancel();
			// Removing a new delegate instance works because delegates compare by target and
			// method.
			m_aOAuth.Authorization -= new AsyncCompletedEventHandler(this.OAuth_Authorization);
			m_aOAuth.Authorized -= new AsyncCompletedEventHandler(this.OAuth_Authorized);

			_DisposeProgressDialog();

			base.OnClosed(e);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			_UpdateState();
		}

		protected void OnResume()
		{
		}

		private void Finish()
		{
			Close();
		}

		private void OKButton_Click(Object sender, EventArgs e)
		{
			_SetResult(Result.Ok);
			Finish();
		}

		private void CancelButton_Click(Object sender, EventArgs e)
		{
			_SetResult(Result.Canceled);
			Finish();
		}

		private void BackButton_Click(Object sender, EventArgs e)
		{
			_SetResult(Result.Canceled);
			Finish();
		}

		private void _SetResult(Result nResult)
		{
			OnOAuthResultEvent(new OAuthResultEventArgs(nResult));
		}

		private void ActionButton_Click(Object sender, EventArgs e)
		{
			if (!_NetworkAvailable())
			{
				return;
			}

			// Null or Authorized starts over with temporary credentials; TemporaryCredentials asks
			// for the token; while a request is running a click does nothing.
			switch (m_aOAuth.State)
			{
			case OAuthState.Null:
			case OAuthState.Authorized:
				if (m_bUseOAuthCallback)
				{
					// The callback URL is the lower-cased app base name as scheme plus
					// "://OAuthActivity".
					m_aOAuth.RequestTemporaryCredentials(App.Singleton.Manifest.AppBaseName.ToLower() + "://OAuthActivity");
				}
				else
				{
					m_aOAuth.RequestTemporaryCredentials(null);
				}
				_UpdateState();
				break;
			case OAuthState.TemporaryCredentials:
				m_aOAuth.RequestToken(null);
				_UpdateState();
				break;
			case OAuthState.RequestingTemporaryCredentials:
			case OAuthState.RequestingToken:
				break;
			}
		}

		/// <summary>
		/// Clears the stored token secret and reports FirstUser before closing.
		/// </summary>
		private void DeleteButton_Click(Object sender, EventArgs e)
		{
			m_aOAuth.DeleteTokenSecret();
			_UpdateState();
			_SetResult(Result.FirstUser);
			Close();
			Finish();
		}

		private void OAuth_Authorization(Object sender, AsyncCompletedEventArgs e)
		{
			// MethodInvoker takes no arguments, so the event args are passed through this field.
			m_aAuthorizationArgs = e;
			this.Invoke(new MethodInvoker(this._Delegate_Authorization));
		}

		private void OAuth_Authorized(Object sender, AsyncCompletedEventArgs e)
		{
			_Authorized(e);
		}

		private AsyncCompletedEventArgs m_aAuthorizationArgs;

		private void _Delegate_Authorization()
		{
			_Authorization(m_aAuthorizationArgs);
		}

		/// <summary>
		/// Runs on the UI thread after temporary credentials arrive or a request fails.
		/// </summary>
		private void _Authorization(AsyncCompletedEventArgs e)
		{
			_DisposeProgressDialog();
			_UpdateState();

			if (e.Cancelled)
			{
				Log.Warn(LOGTAG, "OAuth_Authorization: Cancelled");
			}
			else if (e.Error != null)
			{
				// Errors within two minutes of opening the browser restart the timer for another
				// attempt; at ten-second ticks that allows about twelve. After that, the dialog
				// finishes with Result.Timeout.
				if (Environment.TickCount - m_nCheckStart < LOGIN_TIMEOUT)
				{
					m_aAuthTimer.Start();
					return;
				}
				else
				{
					_Authorized(new AsyncCompletedEventArgs(new Exception("Login timeout"), false, Result.Timeout));
					return;
				}
			}
			if (m_aOAuth.State == OAuthState.TemporaryCredentials)
			{
				// Opens the authorization URL with the system handler and starts both the poll
				// timer and the timeout clock.
				Process.Start(m_aOAuth.BuildAuthorizationUrl());
				m_aAuthTimer.Start();
				m_nCheckStart = Environment.TickCount;
			}
		}

		/// <summary>
		/// Can run off the UI thread, so control updates and closing go through Invoke.
		/// </summary>
		private void _Authorized(AsyncCompletedEventArgs e)
		{
			this.Invoke(new MethodInvoker(this._DisposeProgressDialog));
			this.Invoke(new MethodInvoker(this._UpdateState));
			// A cancelled result reports nothing and leaves the form open.
			if (e.Cancelled)
			{
				Log.Warn(LOGTAG, "OAuth_Authorized: Cancelled");
				return;
			}
			if (e.Error != null)
			{
				Log.Error(LOGTAG, "OAuth_Authorized: " + e.Error.Message);
				// UserState must be a boxed Result, as in the timeout path, or the cast throws.
				_SetResult((Result)e.UserState);
				this.Invoke(new MethodInvoker(this.Finish));
				return;
			}
			_SetResult(Result.Ok);
			this.Invoke(new MethodInvoker(this.Finish));
		}

		private string GetString(string s)
		{
			return Txt.Get(s);
		}

		/// <summary>
		/// Shows text from Txt resources for each state. OK and Delete are enabled only when
		/// Authorized, and the action button is disabled while a request is running.
		/// </summary>
		private void _UpdateState()
		{
			_DisposeProgressDialog();
			switch (m_aOAuth.State)
			{
			case OAuthState.Null:
				m_aStatusLabel.Text = GetString("oauthactivity_statusnull");
				m_aActionButton.Text = GetString("oauthactivity_statusnullaction");
				m_aActionButton.Enabled = true;
				m_aDeleteButton.Enabled = false;
				m_aOKButton.Enabled = false;
				break;
			case OAuthState.RequestingTemporaryCredentials:
				_ShowProgressDialog("oauthactivity_statusrequestingtemporary");
				m_aStatusLabel.Text = GetString("oauthactivity_statusrequestingtemporary");
				m_aActionButton.Enabled = false;
				m_aDeleteButton.Enabled = false;
				m_aOKButton.Enabled = false;
				break;
			case OAuthState.TemporaryCredentials:
				m_aStatusLabel.Text = GetString("oauthactivity_statustemporary");
				m_aActionButton.Text = GetString("oauthactivity_statustemporaryaction");
				m_aActionButton.Enabled = true;
				m_aDeleteButton.Enabled = false;
				m_aOKButton.Enabled = false;
				break;
			case OAuthState.RequestingToken:
				_ShowProgressDialog("oauthactivity_statusrequestingtoken");
				m_aStatusLabel.Text = GetString("oauthactivity_statusrequestingtoken");
				m_aActionButton.Enabled = false;
				m_aDeleteButton.Enabled = false;
				m_aOKButton.Enabled = false;
				break;
			case OAuthState.Authorized:
				m_aStatusLabel.Text = string.Format(GetString("oauthactivity_statusauthorized"), m_sAppName, m_sOAuthName);
				m_aActionButton.Text = GetString("oauthactivity_statusauthorizedaction");
				m_aActionButton.Enabled = true;
				m_aDeleteButton.Enabled = true;
				m_aOKButton.Enabled = true;
				break;
			}
		}

		private void _ShowProgressDialog(string sResID)
		{
		}

		private void _DisposeProgressDialog()
		{
			if (m_aProgressDialog != null)
			{
				m_aProgressDialog = null;
			}
		}

		private bool _NetworkAvailable()
		{
			return true;
		}

		/// <summary>
		/// Raises the static event only when it has subscribers.
		/// </summary>
		protected internal virtual void OnOAuthResultEvent(OAuthResultEventArgs aEvent)
		{
			if (OAuthResultEvent != null)
			{
				OAuthResultEvent(this, aEvent);
			}
		}
	}
}
