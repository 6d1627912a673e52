// Stands in for ReactiveUI.Fody's [Reactive]; PropertyChanged.Fody (FodyWeavers.xml) does the weaving.
namespace ReactiveUI.Fody.Helpers;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ReactiveAttribute : Attribute;
