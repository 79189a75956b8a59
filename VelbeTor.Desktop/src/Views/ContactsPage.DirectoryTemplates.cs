/*
 * Builds the contacts directory's item visuals in code for Avalonia. A person row shows an avatar
 * beside a trimmed display name. A group shows a title over a list of people, and each person is a
 * borderless button that shows that person through the "DirectoryPerson" resource. The
 * search-result, recent and group buttons differ only in which command they call on the
 * DataContext of the element named "Root".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using VelbeTor.Desktop.ViewModels;
using Lumen.UI.Controls;

namespace VelbeTor.Desktop.Views
{
    public partial class ContactsPage : UserControl
    {
        private IDataTemplate CreateDirectoryPersonTemplate()
        {
            // Both lambda arguments are ignored, so every realized item gets a fresh control tree
            // whose bindings resolve against the item's PersonViewModel.
            return new FuncDataTemplate<PersonViewModel>((_, _) => BuildDirectoryPerson());
        }

        private static Control BuildDirectoryPerson()
        {
            return new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("Auto,*"),
                Margin = new Thickness(6, 3, 6, 3),
                Children =
                {
                    new Avatar
                    {
                        Size = 34,
                        [!Avatar.DisplayNameProperty] = new Binding("DisplayName"),
                        [!Avatar.SourceProperty] = new Binding("AvatarImage"),
                        Margin = new Thickness(0, 0, 9, 0),
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("DisplayName"),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                }
            };
        }

        /// <summary>
        /// Expects a DataContext with Title and People, and each person calls SelectPersonCommand.
        /// </summary>
        private Control BuildDirectoryGroup()
        {
            return new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "caption", "strong", "secondary" },
                        [!TextBlock.TextProperty] = new Binding("Title"),
                        Margin = new Thickness(8, 10, 0, 2),
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("People"),
                        ItemTemplate = new FuncDataTemplate<PersonViewModel>((_, _) => BuildPersonButton("SelectPersonCommand")),
                    },
                }
            };
        }

        private Control BuildSearchResultButton()
        {
            return BuildPersonButton("SelectSearchResultCommand");
        }

        private Control BuildRecentPersonButton()
        {
            return BuildPersonButton("SelectRecentCommand");
        }

        /// <summary>
        /// The content and the command parameter both bind to the item itself, so the command
        /// receives the person. The command binds through the element named "Root" because the
        /// button's own DataContext is the person, and "SelectRecentCommand" becomes the path
        /// "DataContext.SelectRecentCommand".
        /// </summary>
        private Control BuildPersonButton(string commandName)
        {
            return new Button
            {
                Classes = { "ghost" },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                [!ContentControl.ContentProperty] = new Binding(),
                ContentTemplate = this.FindResource("DirectoryPerson") as IDataTemplate,
                [!Button.CommandProperty] = new Binding("DataContext." + commandName) { ElementName = "Root" },
                [!Button.CommandParameterProperty] = new Binding(),
            };
        }

        private static ITemplate<Panel?> CreateWrapItemsPanel()
        {
            // A new WrapPanel is created each time the template is used.
            return new FuncTemplate<Panel?>(() => new WrapPanel());
        }
    }
}
