/*
 * Choice of when a field update applies; Undefined is the zero default.
 */
namespace BelroDor.Configuration
{
    public enum FieldUpdateEvent
    {
        Undefined = 0,
        Always = 1,
        OnChange = 2,
        OnCreate = 3,
        OnCreateOrChange = 4,
    }
}
