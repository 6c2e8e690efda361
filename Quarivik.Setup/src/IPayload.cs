/*
 * Opens a named payload entry as a stream and gives its hash.
 */
namespace Quarivik.Setup
{

using System.IO;

interface IPayload{Stream Open(string name);string Hash(string name);}
}
