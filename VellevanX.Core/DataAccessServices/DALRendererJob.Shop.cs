namespace VellevanX.Core.DataAccessServices
{
    public partial class DALRendererJob : DALBaseDataAccessService
    {
        /// <summary>Queues the render of each line of an order, with a status (Q: to render, X: held).</summary>
        public void QueueOrderRendererJob(string orderNumber, string status)
        {
            Sql.Exec("INSERT INTO rendererjobs (jobtype, userprojectpk, ordernumber, orderline, status) SELECT 'O', p.userprojectpk, " +
                "i.ordernumber, i.line, @s FROM orderitems i JOIN userprojects p ON p.clientid = CAST(i.projectpk AS uuid) " +
                "AND p.userid = CAST(i.projectaccountid AS uuid) WHERE i.ordernumber = @n ORDER BY i.line", "@s", status, "@n", orderNumber);
        }
    }
}
