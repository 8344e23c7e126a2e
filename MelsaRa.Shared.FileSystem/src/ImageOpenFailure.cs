/*
 * Outcome of opening an image: success, wrong password, or other failure.
 */
namespace MelsaRa.Shared.FileSystem;

public enum ImageOpenFailure : int
{
    None,
    WrongPassword,
    CannotOpen
}
