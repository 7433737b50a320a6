/*
 * Wraps a FileOpFailure and uses its message as the exception message.
 */
namespace Cyvobex.Core.FileOps;

public sealed partial class FileOpException
{
    public FileOpException(FileOpFailure failure) : base(failure.Message) => Failure = failure;
}
