/*
 * Attached Command property for a Selector. Assigning it subscribes to SelectionChanged, and each
 * selection change executes the command currently stored on that control, passing its
 * SelectedItem.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MSP430FirmwareUpdater
{
    public class SelectionChangedBehavior
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached("Command", typeof (ICommand), typeof (SelectionChangedBehavior),
                new PropertyMetadata(PropertyChangedCallback));

        public static void PropertyChangedCallback(DependencyObject depObj, DependencyPropertyChangedEventArgs args)
        {
            // This is a direct cast, so attaching the property to anything other than a Selector
            // throws here. Each change of the property adds another subscription.
            Selector listBox = (Selector)depObj;
            if (listBox != null)
            {
                listBox.SelectionChanged += SelectionChanged;
            }
        }

        public static ICommand GetCommand(UIElement element)
        {
            return (ICommand)element.GetValue(CommandProperty);
        }

        public static void SetCommand(UIElement element, ICommand command)
        {
            element.SetValue(CommandProperty, command);
        }

        private static void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Selector listBox = (Selector)sender;
            if (listBox != null)
            {
                // The command is read at event time, so replacing it takes effect without
                // resubscribing; an unset property skips the call.
                var command = listBox.GetValue(CommandProperty) as ICommand;
                if (command != null)
                {
                    command.Execute(listBox.SelectedItem);
                }
            }
        }
    }
}
