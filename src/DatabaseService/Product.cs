/*
 * A stored area name with a flag recording whether it is locked.
 */
namespace DatabaseService
{
    public class Product
    {
        public int Id { get; set; }
        public string Area { get; set; }
        public bool TempLock { get; set; }
    }
}
