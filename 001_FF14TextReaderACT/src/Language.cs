/*
 * Names the two text languages the reader plugin distinguishes.
 */
namespace FF14TextReaderACT
{
    public enum Language { Japanese, English }
}
