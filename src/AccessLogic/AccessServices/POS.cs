using AccessLogic.AccessCore;

namespace AccessLogic.AccessServices
{
    /// <summary>
    /// The users of the point-of-sale (canteen) system: the POSUsers table it reads.
    /// </summary>
    public class POS
    {
        /// <summary>
        /// Rewrites the POSUsers table with every active employee with access: number, name and active card.
        /// Returns the count of users written.
        /// </summary>
        public int SyncUsers()
        {
            DataBase.Execute("DELETE FROM POSUsers");
            return DataBase.Execute("INSERT INTO POSUsers (number, name, card) SELECT e.number, e.name,"
                + " (SELECT c.number FROM Cards c WHERE c.idEmployees = e.idEmployees AND c.active = 1 LIMIT 1)"
                + " FROM Employees e WHERE e.enable = 1 AND e.hasAccess = 1");
        }
    }
}
