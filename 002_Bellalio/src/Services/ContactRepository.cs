/*
 * Loads the contact list for the account's current subscription id through the contact-list
 * repository, timing each call with the action log. Missing accounts, missing ids and any
 * exception all end in an empty list, so callers always receive a list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Services;
using Bellalio.Models;
using Serilog;

namespace Bellalio.Services
{
    /// <summary>
    /// Repository for loading the contacts of the current subscription.
    /// </summary>
    public class ContactRepository : IContactRepository
    {
        private readonly IActionLogService _actionLog;
        private readonly IContactListRepository _contactListRepository;
        private readonly IAccountService _accountService;

        /// <summary>
        /// Only the contact-list repository is required; a null action log service is replaced by a
        /// new ActionLogService, while a null account service makes every load return empty.
        /// </summary>
        public ContactRepository(
            IContactListRepository contactListRepository,
            IAccountService accountService = null,
            IActionLogService actionLogService = null)
        {
            _contactListRepository = contactListRepository;
            _accountService = accountService;
            _actionLog = actionLogService ?? new ActionLogService();
        }

        public async Task<List<Contact>> LoadAsync(
            CancellationToken ct = default)
        {
            // The timer is disposed when the method exits, after Complete or Fail has recorded the
            // outcome.
            using var actionTimer = _actionLog.BeginAction("LoadAsync", "ContactRepository");
            try
            {
                // A null account service or a null id both skip the repository call.
                var subscriptionId = _accountService?.CurrentAssinaturaId;
                if (!subscriptionId.HasValue)
                {
                    return [];
                }

                // Load all contacts (from all lists in the subscription)
                var contacts = await _contactListRepository.GetContactsAsync(subscriptionId.Value, ct);

                actionTimer.Complete();
                return contacts;
            }
            catch (Exception ex)
            {
                // Cancellation and repository errors are logged and swallowed, so an empty result
                // may mean failure rather than no contacts.
                actionTimer.Fail(ex);
                Log.Error(ex, "Erro ao carregar contatos");
                return [];
            }
        }
    }
}
