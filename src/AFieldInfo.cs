/*
 * Pairs a field name with a flag for division by 100.
 */
namespace Solvelin.Ace.Excel
{
    public class AFieldInfo
    {
        public string Name;
        public bool DivBy100;
    }
}
