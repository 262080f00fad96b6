/*
 * Contract every verb handler implements; Program matches T against the parsed options type.
 */
namespace DalbeMex.Cli
{
    internal interface IHandler<in T>
    {
        void Handle(T options);
    }
}
