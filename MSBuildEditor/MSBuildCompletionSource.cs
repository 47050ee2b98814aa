/*
 * Fills a completion session with MSBuild items for xml buffers. The provider creates one source
 * per buffer. When a session asks for items, the source reads the text from the document start to
 * the caret and lets the Intellisense helpers decide whether to show anything and which task
 * element the caret is in. If that element's text contains a space after the tag, the items are
 * the task's properties not already set; otherwise they are the tasks allowed under the parent
 * XPath. The span the items replace is the last word before the caret.
 */
using CompletionData;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace MSBuildEditor
{
	[Export(typeof(ICompletionSourceProvider))]
	[ContentType("xml")]
	[Name("token completion")]
	internal class MSBuildCompletionSourceProvider
		: ICompletionSourceProvider
	{
		[Import]
		internal ITextStructureNavigatorSelectorService NavigatorService { get; set; }

		public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
		{
			return new MSBuildCompletionSource(this, textBuffer);
		}

	}

	internal class MSBuildCompletionSource
		: ICompletionSource
	{
		MSBuildCompletionSourceProvider m_sourceProvider;
		ITextBuffer m_textBuffer;

		List<Completion> m_compList;

		bool m_isDisposed;

		public MSBuildCompletionSource(MSBuildCompletionSourceProvider sourceProvider, ITextBuffer textBuffer)
		{
			this.m_sourceProvider = sourceProvider;
			this.m_textBuffer = textBuffer;
		}

		void ICompletionSource.AugmentCompletionSession(ICompletionSession session, IList<CompletionSet> completionSets)
		{
			var triggerPoint = session.TextView.Caret.Position.BufferPosition;
			var fromStart = new SnapshotPoint(session.TextView.TextSnapshot, 0);
			var fromStartSpan = new SnapshotSpan(fromStart, triggerPoint);
			var textBeforeCaret = fromStartSpan.GetText();

			// Returns without adding a completion set, so the session has nothing from this
			// source.
			if (!Intellisense.DisplayManager.IsDisplay(textBeforeCaret, triggerPoint.Position))
				return;

			Intellisense.SelectedTaskInfo selectedInfo = Intellisense.SelectedDataGetter.GetSelectedTaskInfo(textBeforeCaret, triggerPoint.Position);
			if (selectedInfo is null)
				return;

			var spanStart = new SnapshotPoint(session.TextView.TextSnapshot, selectedInfo.TextSpan.StartPosition);
			var spanEnd = new SnapshotPoint(session.TextView.TextSnapshot, selectedInfo.TextSpan.EndPosition);
			var spanText = new SnapshotSpan(spanStart, spanEnd);
			var curSpanText = spanText.GetText();

			// The list is rebuilt on every call, and earlier items are discarded.
			m_compList = new List<Completion>();

			// For example, "<Copy S" trims to "Copy S", which is non-blank and has a space, so
			// properties are listed. "<Co" has no space, and "<" trims to empty, so both fall to
			// the task branch.
			if (!string.IsNullOrWhiteSpace(curSpanText.TrimStart('<')) && curSpanText.Contains(' '))
			{
				var props = DataManager.GetProperties(selectedInfo.ParentXPath, selectedInfo.TaskName);

				if (props != null && props.Count > 0)
				{
					props.ForEach(p => {
						// Attributes already set on the element are skipped. Each inserted item
						// becomes name="".
						if (!selectedInfo.SettingProperties.Contains(p.Name)) 
							m_compList.Add(new Completion(p.Name, $"{p.Name}=\"\"", "", null, null));
					});
				}
			}
			else
			{
				// Without a parent XPath the list stays empty, but the set is still added below.
				if (!string.IsNullOrWhiteSpace(selectedInfo.ParentXPath))
				{
					var tasks = DataManager.GetTasks(selectedInfo.ParentXPath);
					if (tasks != null && tasks.Count > 0)
					{
						tasks.ForEach(t => m_compList.Add(new Completion(t.Name, t.Name, "", null, null)));
					}
				}
			}

			// The set is added even when it has no items.
			completionSets.Add(new CompletionSet("MSBuild", "MSBuild", FindTokenSpanAtPosition(session.GetTriggerPoint(m_textBuffer),
				session, selectedInfo), m_compList, null));
		}

		private ITrackingSpan FindTokenSpanAtPosition(ITrackingPoint point, ICompletionSession session, Intellisense.SelectedTaskInfo selectedInfo)
		{
			var spanStart = new SnapshotPoint(session.TextView.TextSnapshot, selectedInfo.TextSpan.StartPosition);
			var spanEnd = new SnapshotPoint(session.TextView.TextSnapshot, selectedInfo.TextSpan.EndPosition);
			var spanText = new SnapshotSpan(spanStart, spanEnd);
			var curSpanText = spanText.GetText();
			int lastStart = curSpanText.LastIndexOf(' ');
			// When there is no space, the span covers as many characters as the task name has.
			int selectAmount = selectedInfo.TaskName.Length;

			if (lastStart > -1)
				selectAmount = curSpanText.Length - 1 - lastStart;

			// The span ends at the caret and starts selectAmount characters before it, which
			// assumes the element text ends at the caret.
			var triggerPoint = session.TextView.Caret.Position.BufferPosition - selectAmount;
			var newSpan = new SnapshotSpan(triggerPoint, selectAmount);

			// find the object currently under the cursor
			ITrackingSpan span = triggerPoint.Snapshot.CreateTrackingSpan(newSpan, SpanTrackingMode.EdgeInclusive);
			return span;
		}

		public void Dispose()
		{
			// The flag turns repeated calls into no-ops.
			if (!m_isDisposed)
			{
				GC.SuppressFinalize(this);
				m_isDisposed = true;
			}
		}
	}
}
