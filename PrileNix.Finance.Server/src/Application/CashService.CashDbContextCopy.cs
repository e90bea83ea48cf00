/*
 * Partial of the cash service: it keeps the database context, clock and optional plugin settings
 * shared by all its methods, and reads from them the default payment date mode, per-register
 * balances with today's turnover, and payment postings. GetBalancesAsync takes the accessible
 * registers from GetStatesAsync and adds sums of today's operations. PayAsync validates the
 * request, loads the payment and register, turns them into an OperationDraftDto and hands it to
 * MoveAsync.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain.Security;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Localization;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application
{
    /// <summary>
    /// Работа с кассой: остатки, внесение, снятие, инкассация, история.
    /// </summary>
    public sealed partial class CashService
    {
        private readonly CashDbContext context;
        private readonly IClock clock;
        /// <summary>
        /// May be null; GetSettleDateModeAsync then skips the settings lookup and returns
        /// SettleDateMode.Now.
        /// </summary>
        private readonly IServerPluginSettings? pluginSettings;

        public CashService(CashDbContext context, IClock clock, IServerPluginSettings? pluginSettings = null)
        {
            this.context = context;
            this.clock = clock;
            this.pluginSettings = pluginSettings;
        }

        /// <summary>Дата платежа по умолчанию: «сейчас», срок оплаты или дата выбранного документа.</summary>
        public async Task<SettleDateMode> GetSettleDateModeAsync(SettlementKind kind, CancellationToken cancellationToken = default)
        {
            var settings = this.pluginSettings is null ? null : await this.pluginSettings.GetAsync("finance", cancellationToken);
            // Receivable payments read the receivable key; every other settlement kind reads the
            // payable key.
            var value = settings?.Text(kind == SettlementKind.Receivable ? "payment.receivable_date" : "payment.payable_date");
            // Only the exact strings "issue" and "due" pick a non-default mode; a missing setting,
            // null or any other text yields Now.
            return value switch
            {
                "issue" => SettleDateMode.Document,
                "due" => SettleDateMode.DueDate,
                _ => SettleDateMode.Now,
            };
        }

        /// <summary>Состояния касс, доступных субъекту: остаток и доход/расход за сегодня.</summary>
        public async Task<IReadOnlyList<RegisterBalanceDto>> GetBalancesAsync(
            RegisterType? type,
            CashAccess access,
            CancellationToken cancellationToken = default)
        {
            // Read once, so every register is compared with the same date; operations match only
            // when their Date equals this value exactly.
            var today = this.clock.Today;
            var states = await this.GetStatesAsync(type, access, cancellationToken);
            var ids = states.Select(s => s.Id).ToList();
            // The grouping runs in the database and returns one row per register and direction
            // with operations today, so a register with none gets no rows.
            var moves = await this.context.Operations
                .AsNoTracking()
                .Where(o => ids.Contains(o.RegisterId) && o.Date == today)
                .GroupBy(o => new { o.RegisterId, o.Direction })
                .Select(g => new { g.Key.RegisterId, g.Key.Direction, Amount = g.Sum(o => o.Amount) })
                .ToListAsync(cancellationToken);
            // A register without rows sums an empty sequence to 0; with incomes of 100 and 50
            // today, IncomeToday is 150 and ExpenseToday stays 0.
            return states.Select(s => new RegisterBalanceDto
            {
                RegisterId = s.Id,
                Name = s.Name,
                Type = s.Type,
                Balance = s.Balance,
                IncomeToday = moves.Where(m => m.RegisterId == s.Id && m.Direction == CashDirection.Income).Sum(m => m.Amount),
                ExpenseToday = moves.Where(m => m.RegisterId == s.Id && m.Direction == CashDirection.Expense).Sum(m => m.Amount),
            }).ToList();
        }

        /// <summary>Проводка по подлежащей оплаты: внесение для поступления, снятие для расхода (выдать).</summary>
        public async Task<OperationDto> PayAsync(
            PayPaymentRequest request,
            AuthPrincipal? principal,
            CancellationToken cancellationToken = default)
        {
            // Both request checks run before any database lookup, so a bad request never reaches
            // the context.
            if (request.RegisterId is null)
            {
                throw new AppException(FinanceMessages.RegisterRequired);
            }
            if (request.Allocations is null || request.Allocations.Count == 0)
            {
                throw new AppException(FinanceMessages.AllocationsRequired);
            }

            // SingleOrDefaultAsync throws if several payments share the id; no match becomes
            // PaymentNotFound.
            var payment = await this.context.Payments.SingleOrDefaultAsync(p => p.Id == request.PaymentId, cancellationToken)
                ?? throw new AppException(FinanceMessages.PaymentNotFound);
            var register = await this.context.Registers.SingleOrDefaultAsync(r => r.Id == request.RegisterId, cancellationToken)
                ?? throw new AppException(FinanceMessages.RegisterNotFound);
            // For bank and virtual registers the direction and type come only from the payment
            // kind: Receivable gives a deposit, anything else a withdrawal, passed to MoveAsync
            // with the principal.
            if (register.Type == RegisterType.Bank || register.Type == RegisterType.Virtual)
            {
                var incoming = payment.Kind == SettlementKind.Receivable;
                return await this.MoveAsync(new OperationDraftDto
                {
                    RegisterId = register.Id,
                    Direction = incoming ? CashDirection.Income : CashDirection.Expense,
                    Type = incoming ? OperationType.Deposit : OperationType.Withdrawal,
                    Date = request.Date,
                    Comment = request.Comment,
                    PaymentId = payment.Id,
                    Allocations = request.Allocations,
                }, principal, cancellationToken);
            }
            // Any register type other than Bank, Virtual or Cash is rejected here.
            if (register.Type != RegisterType.Cash)
            {
                throw new AppException(FinanceMessages.CashRegisterRequired);
            }
            if (payment.Kind == SettlementKind.Receivable)
            {
                // Throws unless the principal may deposit into this particular register.
                CashAccess.RequireDeposit(principal, register.Id);
                var draft = new OperationDraftDto
                {
                    RegisterId = register.Id,
                    Direction = CashDirection.Income,
                    Type = OperationType.Deposit,
                    Date = request.Date,
                    Comment = request.Comment,
                    PaymentId = payment.Id,
                    Allocations = request.Allocations,
                };
                return await this.MoveAsync(draft, principal, cancellationToken);
            }
            else
            {
                // Non-receivable payments go out of the register, so withdraw rights on this
                // register are required before the draft is built.
                CashAccess.RequireWithdraw(principal, register.Id);
                var draft = new OperationDraftDto
                {
                    RegisterId = register.Id,
                    Direction = CashDirection.Expense,
                    Type = OperationType.Withdrawal,
                    Date = request.Date,
                    Comment = request.Comment,
                    PaymentId = payment.Id,
                    Allocations = request.Allocations,
                };
                return await this.MoveAsync(draft, principal, cancellationToken);
            }
        }
    }
}
