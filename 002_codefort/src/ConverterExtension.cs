/*
 * Converters deriving from this can be written inline in XAML, because ProvideValue returns the
 * instance itself.
 */
using System;
using System.Windows.Markup;

public abstract class ConverterExtension : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider)
    { return this; }
}
