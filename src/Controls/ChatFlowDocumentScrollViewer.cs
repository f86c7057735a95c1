using System.Windows;
using System.Windows.Controls;

namespace LantaDor.Controls
{
	/// <summary>
	/// Tells through IsScrollOnBottom whether the reader is at the end of the chat.
	/// </summary>
	public class ChatFlowDocumentScrollViewer : FlowDocumentScrollViewer
	{
		public static readonly DependencyProperty IsScrollOnBottomProperty = DependencyProperty.Register("IsScrollOnBottom", typeof(bool), typeof(ChatFlowDocumentScrollViewer), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public bool IsScrollOnBottom
		{
			get
			{
				return (bool)GetValue(IsScrollOnBottomProperty);
			}
			set
			{
				SetValue(IsScrollOnBottomProperty, value);
			}
		}

		public ScrollViewer ScrollViewer { get; private set; }

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (ScrollViewer != null)
			{
				ScrollViewer.ScrollChanged -= OnScrollChanged;
			}
			ScrollViewer = UIHelper.GetScrollViewer(this);
			if (ScrollViewer != null)
			{
				ScrollViewer.ScrollChanged += OnScrollChanged;
			}
		}

		private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// New content alone does not move the reader; only scrolling and resizing do.
			if (e.ExtentHeightChange == 0)
			{
				IsScrollOnBottom = ScrollViewer.VerticalOffset >= ScrollViewer.ScrollableHeight - 1;
			}
		}
	}
}
