/*
 * Item type with no members of its own beyond StgItemBase.
 */
namespace calbeTia
{
    public class StgItemRandBS : StgItemBase
    {

    }
}
