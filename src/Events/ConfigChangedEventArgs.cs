/*
 * Carries the changed option's name to handlers, which receive no sender argument.
 */
namespace FenvaTia.NET.Events
{
    public delegate void ConfigChangedEventHandler(ConfigChangedEventArgs args);

    public sealed class ConfigChangedEventArgs(string option)
    {
        public string Option { get; private init; } = option;
    }
}
