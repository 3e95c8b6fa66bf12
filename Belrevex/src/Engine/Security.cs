/*
 * App.BankStatements.cs imports Belrevex.Security, and nothing in the tree declares it; the namespace is
 * declared here so that import resolves. It holds no types.
 */
namespace Belrevex.Security
{
}
