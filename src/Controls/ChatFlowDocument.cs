/*
 * Shows an observable collection of chat messages as the blocks of a flow document, one Paragraph
 * per message. Setting Messages rebuilds Blocks from the new collection and moves the change
 * handler to it. Later collection changes are mirrored into Blocks one at a time. After a load,
 * and after a change while the parent ChatFlowDocumentScrollViewer reports IsScrollOnBottom, the
 * view is scrolled to the end.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using LantaDor.Models;

namespace LantaDor.Controls
{
	public class ChatFlowDocument : FlowDocument
	{
		/// <summary>
		/// The callback runs each time the value changes and gets the old collection in OldValue,
		/// so the handler can be moved off it.
		/// </summary>
		public static readonly DependencyProperty MessagesProperty = DependencyProperty.Register("Messages", typeof(ObservableCollection<ChatMessageModel>), typeof(ChatFlowDocument), new UIPropertyMetadata(OnInitializeMessagesStatic));

		public ObservableCollection<ChatMessageModel> Messages
		{
			get
			{
				return (ObservableCollection<ChatMessageModel>)GetValue(MessagesProperty);
			}
			set
			{
				SetValue(MessagesProperty, value);
			}
		}

		public ChatFlowDocument()
		{
			// Making the document a focus scope gives it its own logical focus.
			FocusManager.SetIsFocusScope(this, value: true);
			// Starts at the newest message once the document is loaded into its viewer.
			base.Loaded += delegate
			{
				ScrollToBottom();
			};
		}

		private static void OnInitializeMessagesStatic(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is ChatFlowDocument chatFlowDocument)
			{
				chatFlowDocument.OnInitializeMessages(e.OldValue as ObservableCollection<ChatMessageModel>);
			}
		}

		private void OnInitializeMessages(ObservableCollection<ChatMessageModel> oldMessages)
		{
			// The previous collection's paragraphs and handler go; a null collection shows nothing.
			if (oldMessages != null)
			{
				oldMessages.CollectionChanged -= Messages_CollectionChanged;
			}
			base.Blocks.Clear();
			if (Messages == null)
			{
				return;
			}
			Messages.ForEach(delegate(ChatMessageModel msg)
			{
				base.Blocks.Add(msg.Paragraph);
			});
			Messages.CollectionChanged += Messages_CollectionChanged;
		}

		private void Messages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Add, Remove, Replace and Reset (a cleared collection) change Blocks; Move leaves them as
			// they are.
			switch (e.Action)
			{
			case NotifyCollectionChangedAction.Add:
				// New paragraphs go to the end of Blocks, whatever index the item took in the
				// collection.
				e.NewItems.OfType<ChatMessageModel>().ForEach(delegate(ChatMessageModel i)
				{
					base.Blocks.Add(i.Paragraph);
				});
				break;
			case NotifyCollectionChangedAction.Remove:
				e.OldItems.OfType<ChatMessageModel>().ForEach(delegate(ChatMessageModel i)
				{
					base.Blocks.Remove(i.Paragraph);
				});
				break;
			case NotifyCollectionChangedAction.Replace:
				e.OldItems.OfType<ChatMessageModel>().ForEach(delegate(ChatMessageModel i)
				{
					base.Blocks.Remove(i.Paragraph);
				});
				e.NewItems.OfType<ChatMessageModel>().ForEach(delegate(ChatMessageModel i)
				{
					base.Blocks.Add(i.Paragraph);
				});
				break;
			case NotifyCollectionChangedAction.Reset:
				base.Blocks.Clear();
				break;
			}
			// Follows new content only when the viewer's IsScrollOnBottom is true; otherwise the
			// scroll position is left alone.
			if (base.Parent is ChatFlowDocumentScrollViewer chatFlowDocumentScrollViewer && chatFlowDocumentScrollViewer.IsScrollOnBottom)
			{
				ScrollToBottom();
			}
		}

		private void ScrollToBottom()
		{
			// Does nothing until the document sits in a ChatFlowDocumentScrollViewer whose
			// ScrollViewer is set.
			if (base.Parent is ChatFlowDocumentScrollViewer chatFlowDocumentScrollViewer && chatFlowDocumentScrollViewer.ScrollViewer != null)
			{
				chatFlowDocumentScrollViewer.ScrollViewer.ScrollToBottom();
			}
		}
	}
}
