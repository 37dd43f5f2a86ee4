/*
 * Two-member enum, where 固定口數 is 0 and 資金淨值 is 1 by default numbering.
 */
namespace calbeTia
{
    public enum enum部位管理
    {
        固定口數,
        資金淨值
    }
}
