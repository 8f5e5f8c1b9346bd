/*
 * Lets the user pick low and high contrast limits with two sliders and passes them to a Window1.
 * setParent stores that Window1 and both starting values, and Window_Loaded then copies the values
 * into the labels and sliders. While a slider moves, its ValueChanged handler only refreshes the
 * matching label. When a drag ends (LostMouseCapture), both current slider values, cut down to
 * ushort, go to main.SetLowContrast or main.SetHighContrast.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Timers;


namespace SMS_API_DemoApplication
{
	/// <summary>
	/// ContrastWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class ContrastWindow : Window
	{
		/* 定数定義 */
		private const int SENSOR_MAX = 16384;
		private const int MAX_RANGE = 65535;
		private const int MSB_16BIT = 32768;
		/* メンバ変数 */
		private ushort musLowContrast;
		private ushort musHighContrast;

		/* メンバ変数 */
		public Window1 main = null;


		public ContrastWindow()
		{
			InitializeComponent();
			//スライダーのMax/Minを設定
			sliderHighCon.Maximum = SENSOR_MAX;
            // Both sliders run from 0 to SENSOR_MAX (16384), so a larger starting value is coerced
            // to 16384 once it is assigned to a slider.
            sliderHighCon.Minimum = 0;
            sliderLowCon.Maximum = SENSOR_MAX;
            sliderLowCon.Minimum = 0;
			//初期値を設定
			sliderHighCon.Value = Double.Parse(lblHighContrast.Content.ToString());
			sliderLowCon.Value = Double.Parse(lblLowContrast.Content.ToString());
			//矢印キー１回の移動距離を設定
			sliderHighCon.SmallChange = 1;
			sliderHighCon.LargeChange = 100;
			sliderLowCon.SmallChange = 1;
			sliderLowCon.LargeChange = 100;
		}
		/// <summary>
		/// ウィンドウ表示時にコントラスト値を反映
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The labels are set before the sliders; setting a slider raises ValueChanged, which
			// writes the slider's own value back into the label.
			lblHighContrast.Content = musHighContrast;
			lblLowContrast.Content	= musLowContrast;
			sliderHighCon.Value = musHighContrast;
			sliderLowCon.Value	= musLowContrast;
		}
		/// <summary>
		/// Window1クラスから値を受け取りメンバ変数に格納
		/// それぞれのコントラスト値のコントローラに値を格納
		/// </summary>
		/// <param name="MainWindow"></param>
		public void setParent(Window1 MainWindow, ushort usLowContrast, ushort usHighContrast)
		{
			main = MainWindow;
			musLowContrast = usLowContrast;
			musHighContrast = usHighContrast;
		}
		/// <summary>
		/// LowContrastのラベルを更新
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void sliderLowCon_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The cast truncates the double, so a slider value of 123.7 is shown as 123.
			lblLowContrast.Content = ((ushort)sliderLowCon.Value);
		}
		/// <summary>
		/// HighContrastのラベルを更新
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void sliderHighCon_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			lblHighContrast.Content = ((ushort)sliderHighCon.Value);
		}
		/// <summary>
		/// LowContrastのイメージを更新
		/// マウスドラッグが終わったタイミングで発火
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void sliderLowCon_LostMouseCapture(object sender, MouseEventArgs e)
		{
			lblLowContrast.Content = ((ushort)sliderLowCon.Value);
			// Both values are sent, not just the low one. main is null until setParent runs, so
			// ending a drag before that throws a NullReferenceException.
			main.SetLowContrast((ushort)sliderLowCon.Value, (ushort)sliderHighCon.Value);
		}
		/// <summary>
		/// HighContrastのイメージを更新
		/// マウスドラッグが終わったタイミングで発火
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void sliderHighCon_LostMouseCapture(object sender, MouseEventArgs e)
		{
			lblHighContrast.Content = ((ushort)sliderHighCon.Value);

			main.SetHighContrast((ushort)sliderLowCon.Value, (ushort)sliderHighCon.Value);
		}
	}
}
