/*
 * Presets a BTree with the extent node-size and key-length constants, big-key attributes and no
 * key-compare type.
 */
namespace Solid.DMG
{
    public class ExtentBTree : BTree
    {
        public ExtentBTree()
        {
            NodeSize = HFSPLUS_CONSTANTS.EXTENT_MIN_NODE_SIZE;

            MaxKeyLength = HFSPLUS_CONSTANTS.EXTENT_MAX_KEY_LENGTH;

            Attributes = BTREE_ATTRIBUTES_TYPE.BigKeys;
            KeyCompare = BTREE_COMPARE_TYPE.None;
        }
    }
}
