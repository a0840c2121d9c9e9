/*
 * Command carrying only the target company's id, written as a plain class rather than a record.
 */
using System;

namespace ValteBex.Commands
{
    public class ImproveOperationsCommand : ICommand
    {
        /// <summary>
        /// Get-only, so the id is fixed once constructed.
        /// </summary>
        public Guid CompanyId { get; }
    
        public ImproveOperationsCommand(Guid companyId)
        {
            CompanyId = companyId;
        }
    }
}
