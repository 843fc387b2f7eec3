// Stand-in for the Gios PDF library, which no registry serves here. The page imports its
// namespace and calls none of its members, so the namespace is all this declares.
namespace Gios.Pdf
{
}
