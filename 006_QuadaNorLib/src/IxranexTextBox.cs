using System;
using System.Windows;
using System.Windows.Controls;

namespace QuadaNorLib
{
	/// <summary>
	/// Text box for a step's (or manual's) title and text: it limits what the user can type to
	/// the lengths the program keeps, and shows Watermark while it is empty (Themes/Generic.xaml).
	/// </summary>
	public class IxranexTextBox : TextBox
	{
		// The lengths MainWindow cuts a title and a text to when a step moves into a manual
		// without long text; a manual with long text allows twice as much.
		const int TitleLength = 50;
		const int TextLength = 200;

		static IxranexTextBox()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(IxranexTextBox), new FrameworkPropertyMetadata(typeof(IxranexTextBox)));
		}

		public static readonly DependencyProperty IsLongTextProperty = DependencyProperty.Register("IsLongText", typeof(bool), typeof(IxranexTextBox), new PropertyMetadata(false, OnIsLongTextChanged));
		public bool IsLongText
		{
			get { return (bool)GetValue(IsLongTextProperty); }
			set { SetValue(IsLongTextProperty, value); }
		}

		public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register("Watermark", typeof(string), typeof(IxranexTextBox), new PropertyMetadata(null));
		public string Watermark
		{
			get { return (string)GetValue(WatermarkProperty); }
			set { SetValue(WatermarkProperty, value); }
		}

		static void OnIsLongTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((IxranexTextBox)d).setMaxLength();
		}

		/// <summary>
		/// Runs once the XAML attributes (AcceptsReturn) are set.
		/// </summary>
		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			setMaxLength();
		}

		/// <summary>
		/// The one-line box is a title and the box that accepts returns is a text. MaxLength limits
		/// only what the user enters (typing, IME, paste); text set by the binding is kept whole.
		/// </summary>
		void setMaxLength()
		{
			MaxLength = (AcceptsReturn ? TextLength : TitleLength) * (IsLongText ? 2 : 1);
		}
	}
}
