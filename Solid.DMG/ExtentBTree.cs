namespace Solid.DMG
{
    public class ExtentBTree : BTree
    {
        public ExtentBTree()
        {
            NodeSize = 4096;

            MaxKeyLength = 10;

            Attributes = BTREE_ATTRIBUTES_TYPE.BigKeys;
            KeyCompare = BTREE_COMPARE_TYPE.None;
        }
    }
}
