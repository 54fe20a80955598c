/***************************************************************************\
 *  Starksoft.Net.Proxy - Stand-in
 *
 *  Stands in for the Starksoft proxy library, which NuGet does not serve.
 *  src/IHC.cs imports this namespace and calls nothing in it, so the
 *  namespace is all there is.
\***************************************************************************/
namespace Starksoft.Net.Proxy
{
}
