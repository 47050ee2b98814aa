/*
 * Drives a completion session from the editor's keyboard commands. The handler puts itself into a
 * text view's command-filter chain and sees each command both before and after passing it to the
 * next handler. Before passing it on, commit keys either commit the selected item, which swallows
 * the key, or dismiss the session. After passing it on, letters and digits start or refilter a
 * session, whitespace tries to start one, and Backspace or Delete refilter. The session field is
 * cleared by the session's Dismissed event, so the next keystroke can create a fresh session.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Runtime.InteropServices;

namespace MSBuildEditor
{
	internal class MSBuildCompletionCommandHandler :
		IOleCommandTarget
	{
		IOleCommandTarget m_nextCommandHandler;
		ITextView m_textView;
		MSBuildCompletionHandlerProvider m_provider;
		ICompletionSession m_session;

		internal MSBuildCompletionCommandHandler(IVsTextView textViewAdapter, ITextView textView, MSBuildCompletionHandlerProvider provider)
		{
			this.m_textView = textView;
			this.m_provider = provider;

			// AddCommandFilter puts this handler ahead of the existing ones and hands back the
			// previous target, which every command is then forwarded to.
			textViewAdapter.AddCommandFilter(this, out this.m_nextCommandHandler);
		}

		#region IOleCommandTarget

		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			return this.m_nextCommandHandler.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
		}

		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			// During automation, commands bypass all completion behavior.
			if (VsShellUtilities.IsInAutomationFunction(m_provider.ServiceProvider))
			{
				return m_nextCommandHandler.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
			}

			uint commandID = nCmdID;
			// char.MinValue means no character was typed, and it stays that way for any command
			// other than TYPECHAR.
			char typedChar = char.MinValue;

			if (pguidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
			{
				typedChar = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
			}

			// completion char will immediately dismiss
			bool sessionIsDismissed = nCmdID == (uint)VSConstants.VSStd2KCmdID.RETURN || nCmdID == (uint)VSConstants.VSStd2KCmdID.TAB || char.IsWhiteSpace(typedChar) || typedChar == '>' || char.IsPunctuation(typedChar);

			// Return, Tab, whitespace, '>' and any punctuation end an open session before the key
			// reaches the buffer.
			if (sessionIsDismissed)
			{
				if (this.m_session != null && !this.m_session.IsDismissed)
				{
					if (m_session.SelectedCompletionSet.SelectionStatus.IsSelected)
					{
						// Returning S_OK without forwarding means the committing key itself is not
						// inserted.
						m_session.Commit();
						return VSConstants.S_OK;
					}
					else
					{
						// With nothing selected, the session closes and the key is then processed
						// normally.
						m_session.Dismiss();
					}
				}
			}

			// The command runs first, so the buffer already holds the typed character when the
			// session is triggered or filtered.
			int returnCode = this.m_nextCommandHandler.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);

			bool handled = false;
			// Check if this is a valid keyboard character
			if (typedChar != char.MinValue && char.IsLetterOrDigit(typedChar))
			{
				if (this.m_session is null || this.m_session.IsDismissed)
				{
					// TriggerCompletion can decline to create a session, so the field may still be
					// null here.
					this.TriggerCompletion();
					if (this.m_session != null)
						this.m_session.Filter();
				}
				else
				{
					this.m_session.Filter();
				}
				handled = true;
			}
			// check if this is also valid without letter or digit
			else if (typedChar != char.MinValue && char.IsWhiteSpace(typedChar))
			{
				// Any session was already dismissed above for whitespace, so this tries to open a
				// new one. handled stays false, so the next handler's return code is passed back.
				this.TriggerCompletion();
			}
			else if (commandID == (uint)VSConstants.VSStd2KCmdID.BACKSPACE   //redo the filter if there is a backspace
				|| commandID == (uint)VSConstants.VSStd2KCmdID.DELETE)
			{
				if (this.m_session != null && !this.m_session.IsDismissed)
					this.m_session.Filter();
				// Reports S_OK even when no session is open, replacing the next handler's return
				// code.
				handled = true;
			}

			if (handled)
				return VSConstants.S_OK;

			return returnCode;
		}

		private bool TriggerCompletion()
		{
			// Maps the caret down to the first buffer whose content type is not projection. The
			// result is null when no such buffer exists.
			var caret = m_textView.Caret.Position.Point.GetPoint(textBuffer => !textBuffer.ContentType.IsOfType("projection"), PositionAffinity.Predecessor);
			if (!caret.HasValue)
			{
				//nope don't do anything.
				return false;
			}

			var fromStartSpan = new SnapshotSpan(new SnapshotPoint(caret.Value.Snapshot, 0), caret.Value);
			var textBeforeCaret = fromStartSpan.GetText();

			// A session is opened only when DisplayManager accepts the text from the document
			// start to the caret.
			if (!Intellisense.DisplayManager.IsDisplay(textBeforeCaret, caret.Value.Position))
				return false;

			// A Positive tracking point moves forward with text inserted at the caret.
			m_session = m_provider.CompletionBroker.CreateCompletionSession
				(
					m_textView,
					caret.Value.Snapshot.CreateTrackingPoint(caret.Value.Position, PointTrackingMode.Positive),
					true
				);
			//subscribe to the Dismissed event on the session 
			m_session.Dismissed += this.OnSessionDismissed;
			m_session.Start();

			return true;
		}

		/// <summary>
		/// Handles the Dismissed event on the session.
		/// </summary>
		void OnSessionDismissed(object sender, EventArgs e)
		{
			this.m_session.Dismissed -= this.OnSessionDismissed;
			// Clearing the field lets the next letter or digit trigger a new session.
			this.m_session = null;
		}

		#endregion // IOleCommandTarget
	}
}
