/*
 * A single Verify call takes an installer's file path and returns nothing.
 */
namespace Belvafen.Agent.Core.Update;

public interface IInstallerSignatureCheck
{
    void Verify(string path);
}
