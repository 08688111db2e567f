/*
 * A config whose data stays an untyped object rather than a known type.
 */
namespace Terminal.Sdk.Models
{
    public class ComponentConfig : UpdateConfig<object>
    {
    }
}
