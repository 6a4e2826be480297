/*
 * Chooses an item template for a server group: GoldenTemplate for golden-package groups and
 * StandardTemplate for the rest.
 */
using System.Windows;
using System.Windows.Controls;

public sealed class ServerTemplateSelector : DataTemplateSelector
{
    private DataTemplate goldenTemplate = null;
    private DataTemplate standardTemplate = null;

    public DataTemplate GoldenTemplate
    {
        get { return goldenTemplate; }
        set { goldenTemplate = value; }
    }

    public DataTemplate StandardTemplate
    {
        get { return standardTemplate; }
        set { standardTemplate = value; }
    }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // Items that are not a ServerGroup get null. Either template also comes back null if it
        // was never assigned.
        if (item == null || !(item is ServerGroup)) return null;

        var serverGroup = item as ServerGroup;
        if (serverGroup.IsGoldenPackage)
        {
            return GoldenTemplate;
        }
        return StandardTemplate;
    }
}
