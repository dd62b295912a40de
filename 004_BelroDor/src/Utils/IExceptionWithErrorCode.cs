/*
 * Lets an exception expose an ErrorCode that classifies its failure.
 */
namespace BelroDor.Utils;

public interface IExceptionWithErrorCode
{
    ErrorCode ErrorCode { get; }
}
