/*
 * Stand-in for OxyPlot.Wpf's PlotView, which no registry here serves. It holds the Model that the
 * settings panel binds and draws nothing; WPF does not run on these machines.
 */
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
