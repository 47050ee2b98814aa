/*
 * For each editable text view with xml content, attaches a completion command handler. The handler
 * is stored as a singleton property of the view, so its constructor, which registers the command
 * filter, runs at most once per view. The imported broker and service provider are read by that
 * handler.
 */
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;


namespace MSBuildEditor
{
	[Name("token completion handler")]
	[Export(typeof(IVsTextViewCreationListener))]
	[TextViewRole(PredefinedTextViewRoles.Editable)]
	[ContentType("xml")]
	internal class MSBuildCompletionHandlerProvider : IVsTextViewCreationListener
	{
		[Import]
		internal IVsEditorAdaptersFactoryService AdapterService = null;
		[Import]
		internal ICompletionBroker CompletionBroker { get; set; }
		[Import]
		internal SVsServiceProvider ServiceProvider { get; set; }

		public void VsTextViewCreated(IVsTextView textViewAdapter)
		{
			ITextView textView = AdapterService.GetWpfTextView(textViewAdapter);
			// Adapters that have no WPF text view get no handler.
			if (textView is null)
				return;

			System.Func<MSBuildCompletionCommandHandler> createCommandHandler = delegate () { return new MSBuildCompletionCommandHandler(textViewAdapter, textView, this); };
			// The delegate runs only when the view has no handler of this type stored yet.
			textView.Properties.GetOrCreateSingletonProperty<MSBuildCompletionCommandHandler>(createCommandHandler);
		}
	}
}
