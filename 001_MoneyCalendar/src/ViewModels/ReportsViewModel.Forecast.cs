/*
 * Projects the combined and per-account balances of the selected accounts day by day, from today
 * to a chosen horizon, in a single report currency. It then turns the result into summary texts,
 * account rows, alerts, event entries and an OxyPlot chart. RecomputeForecast first replays
 * completed transactions to find today's balances, then walks each day forward applying dated and
 * optional recurring occurrences. ApplyForecastTransaction and CombinedForecastBalance serve both
 * passes. GenerateReport wraps a report build so that only the most recent request runs and clears
 * the busy flag. ClearProReportData empties every Pro chart and list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;
using Money_Calendar.Converters;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;


namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
	private void RecomputeForecast()
	{
		// The state object is set up step by step, and its methods are passed below as filters,
		// sort keys and tooltip delegates.
		ForecastChartState state = new ForecastChartState { owner = this };
		// Non-Pro users return before anything is cleared, so earlier forecast outputs stay as
		// they were.
		if (!IsPro)
		{
			return;
		}
		state.today = DateOnly.FromDateTime(DateTime.Today);
		// Days30 adds 29 days because the day loop includes both ends. Starting on Jan 1 it ends
		// on Jan 30, which gives 30 points. Any other horizon value uses the custom end date.
		DateOnly dateTo = SelectedForecastHorizon switch
		{
			ForecastHorizonKind.Days30 => state.today.AddDays(29),
			ForecastHorizonKind.Months3 => state.today.AddMonths(3),
			ForecastHorizonKind.Months6 => state.today.AddMonths(6),
			ForecastHorizonKind.Months12 => state.today.AddMonths(12),
			_ => DateOnly.FromDateTime(ForecastCustomEnd.Date)
		};
		state.end = dateTo;
		// Clamping the end to today guarantees the loop runs at least once, so the series below
		// always has a last element and a minimum.
		if (state.end < state.today)
		{
			state.end = state.today;
		}
		// The five-year cap limits the daily loop to roughly 1,800 iterations.
		if (state.end > state.today.AddYears(5))
		{
			state.end = state.today.AddYears(5);
		}
		state.currency = SelectedReportCurrencyCode;
		if (string.IsNullOrWhiteSpace(state.currency))
		{
			state.currency = DataSettings.Shared.BaseCurrencyCode;
		}
		// A null selection means all accounts, while an empty set leads to the no-accounts message
		// below.
		List<DataAccount> accounts = (_main.SelectedAccountIds == null) ? DataCenter.Shared.Accounts.ToList() : DataCenter.Shared.Accounts.Where(state.IsSelectedAccount).ToList();
		state.selectedIds = accounts.Select(a => a.Id).ToHashSet();
		IReadOnlySet<long> selection = _main.SelectedAccountIds;
		ForecastAccountsText = (selection == null) ? Resources.Text_AllAccounts : ((selection.Count == 0) ? Resources.Text_NoAccounts : string.Format(Resources.Text_AccountsCount, selection.Count));
		// The lists are cleared before the early returns so that rows from an earlier run are not
		// left showing next to the message.
		ForecastAccounts.Clear();
		ForecastAlerts.Clear();
		ForecastEvents.Clear();
		_allForecastEvents = new List<ForecastEventEntry>();
		ForecastShowingAllEvents = false;
		if (accounts.Count == 0)
		{
			ForecastMessage = Resources.Text_ForecastSelectAccount;
			ForecastHasMessage = true;
			ForecastModel = new PlotModel();
			return;
		}
		// This check is reached only when neither the report currency nor the base currency is
		// set.
		if (string.IsNullOrWhiteSpace(state.currency))
		{
			ForecastMessage = Resources.Text_ForecastSetBaseCurrency;
			ForecastHasMessage = true;
			ForecastModel = new PlotModel();
			return;
		}
		List<DataTransaction> all = TransactionRepository.LoadTransactions();
		state.todayEnd = CalendarHelper.UnixTimeDayFinish(state.today.Year, state.today.Month, state.today.Day);
		// Balances start at zero, so today's balance comes only from replaying transactions and
		// not from any stored opening amount.
		state.balances = accounts.ToDictionary(a => a.Id, _ => 0.0);
		foreach (DataTransaction transaction in all.Where(state.IsCompletedUpToToday))
		{
			ApplyForecastTransaction(transaction, state.balances, state.selectedIds);
		}
		// This is a snapshot of today's balances taken before the forward pass changes
		// state.balances. It feeds the current-balance text and each account's current column.
		Dictionary<long, double> current = new Dictionary<long, double>(state.balances);
		List<DataTransaction> forecastTransactions = all.Where(state.IsInForecast).ToList();
		if (ForecastIncludeRecurring)
		{
			forecastTransactions.AddRange(RecurringRepository.VirtualTransactionsRange(DayKey(state.today), DayKey(state.end)).Where(state.IsSelectedTransaction));
		}
		// The order is by effective day, then timestamp, then id. This keeps same-day occurrences,
		// and the running balances attached to events, deterministic between runs.
		List<(DataTransaction Tx, DateOnly Day)> expanded = forecastTransactions.Select(state.PairWithEffectiveDate)
			.OrderBy(x => x.Day)
			.ThenBy(x => x.Tx.DateTimeUnix)
			.ThenBy(x => x.Tx.Id)
			.ToList();
		Dictionary<DateOnly, List<(DataTransaction Tx, DateOnly Day)>> occurrencesByDay = expanded.GroupBy(x => x.Day).ToDictionary(g => g.Key, g => g.ToList());
		// This set is case-insensitive and shared by every CombinedForecastBalance call, so each
		// currency without a rate is reported once.
		HashSet<string> missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Each account's lowest point starts at today's balance and is lowered only inside the
		// loop.
		state.accountLowest = accounts.ToDictionary(a => a.Id, state.BalanceOnToday);
		state.line = new CaptionLineSeries
		{
			Title = Resources.Header_Balance,
			Color = ChartTheme.Transfer,
			StrokeThickness = 2.4
		};
		state.line.DescribePoint = state.LineTooltip;
		state.incomeMarkers = new CaptionScatterSeries
		{
			Title = Resources.Option_Income,
			MarkerType = MarkerType.Circle,
			MarkerFill = ChartTheme.Income,
			MarkerSize = 3.5
		};
		state.incomeMarkers.DescribePoint = state.IncomeMarkerTooltip;
		state.expenseMarkers = new CaptionScatterSeries
		{
			Title = Resources.Option_Expenses,
			MarkerType = MarkerType.Circle,
			MarkerFill = ChartTheme.Expense,
			MarkerSize = 3.5
		};
		state.expenseMarkers.DescribePoint = state.ExpenseMarkerTooltip;
		state.transferMarkers = new CaptionScatterSeries
		{
			Title = Resources.Option_Transfers,
			MarkerType = MarkerType.Circle,
			MarkerFill = ChartTheme.Palette[3],
			MarkerSize = 3.5
		};
		state.transferMarkers.DescribePoint = state.TransferMarkerTooltip;
		List<(DateOnly Day, double Balance)> series = new List<(DateOnly Day, double Balance)>();
		// On each day, the occurrences for that day are applied first, and then the end-of-day
		// balance is recorded for the chart and the minimums.
		for (DateOnly day = state.today; day <= state.end; day = day.AddDays(1))
		{
			HashSet<TransactionType> dayTypes = new HashSet<TransactionType>();
			if (occurrencesByDay.TryGetValue(day, out var dayOccurrences))
			{
				foreach ((DataTransaction Tx, DateOnly Day) occurrence in dayOccurrences)
				{
					ApplyForecastTransaction(occurrence.Tx, state.balances, state.selectedIds);
					dayTypes.Add(occurrence.Tx.Type);
					// The balance is recomputed after every occurrence, so two events on the same
					// day show different, cumulative totals.
					double runningBalance = CombinedForecastBalance(accounts, state.balances, state.currency, day, missing);
					_allForecastEvents.Add(CreateForecastEvent(occurrence.Tx, day, runningBalance, state.currency));
				}
			}
			foreach (DataAccount account in accounts)
			{
				// The strict less-than keeps the earliest day on which an account reaches its
				// minimum.
				if (state.balances[account.Id] < state.accountLowest[account.Id].Balance)
				{
					state.accountLowest[account.Id] = (state.balances[account.Id], day);
				}
			}
			double balance = CombinedForecastBalance(accounts, state.balances, state.currency, day, missing);
			series.Add((day, balance));
			// Each point sits at midnight of its day, converted to the axis's double scale.
			double dayPosition = DateTimeAxis.ToDouble(day.ToDateTime(TimeOnly.MinValue));
			state.line.Points.Add(new DataPoint(dayPosition, balance));
			// There is at most one marker per transaction type per day, drawn at that day's
			// closing combined balance.
			if (dayTypes.Contains(TransactionType.Income))
			{
				state.incomeMarkers.Points.Add(new ScatterPoint(dayPosition, balance));
			}
			if (dayTypes.Contains(TransactionType.Expense))
			{
				state.expenseMarkers.Points.Add(new ScatterPoint(dayPosition, balance));
			}
			if (dayTypes.Contains(TransactionType.Transfer))
			{
				state.transferMarkers.Points.Add(new ScatterPoint(dayPosition, balance));
			}
		}
		double currentBalance = CombinedForecastBalance(accounts, current, state.currency, state.today, missing);
		// The last point is the clamped end day, so this is the balance on state.end.
		double projectedBalance = series[series.Count - 1].Balance;
		// MinBy returns the first minimum, which is the earliest day with the lowest balance.
		var lowest = series.MinBy(x => x.Balance);
		ForecastCurrentBalanceText = CurrencyFormat.Format(currentBalance, state.currency);
		ForecastProjectedBalanceText = CurrencyFormat.Format(projectedBalance, state.currency);
		ForecastProjectedCaption = string.Format(Resources.Text_OnDate, state.end.ToString("d", CultureInfo.CurrentCulture));
		ForecastLowestBalanceText = CurrencyFormat.Format(lowest.Balance, state.currency);
		ForecastLowestBalanceDateText = lowest.Day.ToString("d", CultureInfo.CurrentCulture);
		int negativeDays = series.Count(x => x.Balance < 0.0);
		// When any day is negative, the risk card shows the shortfall. Otherwise it shows the net
		// change from today to the end date.
		if (negativeDays > 0)
		{
			var firstNegative = series.First(x => x.Balance < 0.0);
			ForecastRiskTitle = Resources.Title_Shortfall;
			ForecastRiskValueText = CurrencyFormat.Format(lowest.Balance, state.currency);
			ForecastRiskCaption = string.Format(Resources.Text_NegativeDays, firstNegative.Day.ToString("d", CultureInfo.CurrentCulture), negativeDays);
			ForecastRiskBrush = AppColors.Expense;
			ForecastAlerts.Add(new ForecastAlertEntry(Resources.Text_CombinedBalanceBelowZero, firstNegative.Day.ToString("d", CultureInfo.CurrentCulture) + " · " + CurrencyFormat.Format(firstNegative.Balance, state.currency), Icon.Warning, AppColors.Expense));
		}
		else
		{
			double netChange = projectedBalance - currentBalance;
			ForecastRiskTitle = Resources.Title_NetChange;
			ForecastRiskValueText = CurrencyFormat.Format(netChange, state.currency);
			ForecastRiskCaption = Resources.Text_OverForecastPeriod;
			// A net change of exactly zero counts as positive.
			ForecastRiskBrush = netChange >= 0.0 ? AppColors.Income : AppColors.Expense;
		}
		foreach (DataAccount account in accounts.OrderBy(state.HasNonNegativeLowest).ThenBy(state.LowestBalance))
		{
			var accountLowest = state.accountLowest[account.Id];
			// Negative means the minimum drops below zero. Low means it stays under 10% of the
			// absolute current balance. With a current balance of 1000, a minimum of 80 is Low (80
			// < 100), while 150 is Normal.
			string status = accountLowest.Balance < 0.0 ? Resources.Status_Negative : accountLowest.Balance < Math.Abs(current[account.Id]) * 0.1 ? Resources.Status_Low : Resources.Status_Normal;
			// The brush is chosen by comparing the status text with the Low resource string, so
			// both must stay the same string.
			Brush statusBrush = accountLowest.Balance < 0.0 ? AppColors.Expense : status == Resources.Status_Low ? AppColors.Secondary : AppColors.Income;
			ForecastAccounts.Add(new ForecastAccountEntry(account.Id, account.Name + " · " + account.CurrencyCode, CurrencyFormat.Format(current[account.Id], account.CurrencyCode), CurrencyFormat.Format(state.balances[account.Id], account.CurrencyCode), CurrencyFormat.Format(accountLowest.Balance, account.CurrencyCode), accountLowest.Day.ToString("d", CultureInfo.CurrentCulture), status, statusBrush));
			if (accountLowest.Balance < 0.0)
			{
				ForecastAlerts.Add(new ForecastAlertEntry(string.Format(Resources.Text_AccountFallsBelowZero, account.Name), accountLowest.Day.ToString("d", CultureInfo.CurrentCulture) + " · " + CurrencyFormat.Format(accountLowest.Balance, account.CurrencyCode), Icon.Warning, AppColors.Expense));
			}
		}
		// This alert for the lowest combined balance is always added, even when nothing goes
		// negative.
		ForecastAlerts.Add(new ForecastAlertEntry(Resources.Text_LowestCombinedBalance, lowest.Day.ToString("d", CultureInfo.CurrentCulture) + " · " + CurrencyFormat.Format(lowest.Balance, state.currency), Icon.ArrowCircleDown, AppColors.Secondary));
		// Only one message is shown, in this order: missing rates first, then no upcoming
		// transactions, then the general note.
		if (missing.Count > 0)
		{
			ForecastMessage = string.Format(Resources.Text_ForecastMissingRates, string.Join(", ", missing.Order()));
			ForecastHasMessage = true;
			ForecastAlerts.Add(new ForecastAlertEntry(Resources.Text_MissingExchangeRates, string.Join(", ", missing.Order()), Icon.Warning, AppColors.Secondary));
		}
		else if (expanded.Count == 0)
		{
			ForecastMessage = Resources.Text_NoUpcomingTransactions;
			ForecastHasMessage = true;
		}
		else
		{
			ForecastMessage = ForecastIncludeOverdue ? Resources.Text_ForecastNoteOverdue : Resources.Text_ForecastNoteRates;
			ForecastHasMessage = true;
		}
		PlotModel model = new PlotModel();
		model.Series.Add(state.line);
		// Marker series with no points are left out so they do not appear as empty legend entries.
		if (state.incomeMarkers.Points.Count > 0)
		{
			model.Series.Add(state.incomeMarkers);
		}
		if (state.expenseMarkers.Points.Count > 0)
		{
			model.Series.Add(state.expenseMarkers);
		}
		if (state.transferMarkers.Points.Count > 0)
		{
			model.Series.Add(state.transferMarkers);
		}
		model.Axes.Add(new DateTimeAxis
		{
			Position = AxisPosition.Bottom,
			StringFormat = "dd MMM",
			IntervalType = DateTimeIntervalType.Auto
		});
		// The extra gridline at 0 draws a solid line in the expense colour to mark the
		// zero-balance level.
		model.Axes.Add(new LinearAxis
		{
			Position = AxisPosition.Left,
			ExtraGridlines = [0.0],
			ExtraGridlineColor = ChartTheme.Expense,
			ExtraGridlineStyle = LineStyle.Solid
		});
		model.IsLegendVisible = true;
		model.Legends.Add(new Legend
		{
			LegendPosition = LegendPosition.BottomCenter,
			LegendPlacement = LegendPlacement.Outside,
			LegendOrientation = LegendOrientation.Horizontal
		});
		ForecastModel = model;
		// This runs after _allForecastEvents has been filled by the day loop.
		PublishForecastEvents();
	}
	
	/// <summary>
	/// Each call takes a new version number. Yielding at Render priority plus a 35 ms delay gives
	/// the busy indicator time to appear. If another call arrives during the wait, this one returns
	/// without running, and only the latest call clears IsReportGenerating. Exceptions from
	/// generation still go through the finally block, but they then surface from an async void
	/// method.
	/// </summary>
	private async void GenerateReport(Action generation)
	{
		int version = ++_reportGenerationVersion;
		IsReportGenerating = true;
		await Application.Current.Dispatcher.InvokeAsync(delegate
		{
		}, DispatcherPriority.Render);
		await Task.Delay(35);
		if (version != _reportGenerationVersion)
		{
			return;
		}
		try
		{
			generation();
		}
		finally
		{
			if (version == _reportGenerationVersion)
			{
				IsReportGenerating = false;
			}
		}
	}
	
	/// <summary>
	/// Resets all Pro chart models to empty PlotModels and clears their lists. It does not touch
	/// the summary texts or messages.
	/// </summary>
	private void ClearProReportData()
	{
		CategoryPieModel = new PlotModel();
		ExpenseTrendModel = new PlotModel();
		ForecastModel = new PlotModel();
		AccountsBalanceModel = new PlotModel();
		CashFlowModel = new PlotModel();
		CategoryBreakdownList.Clear();
		ExpenseCategoryRows.Clear();
		ExpenseRecentTransactions.Clear();
		ForecastAccounts.Clear();
		ForecastAlerts.Clear();
		ForecastEvents.Clear();
		CashFlowIntervals.Clear();
		CashFlowTransactions.Clear();
		AccountReportRows.Clear();
		AccountReportTransactions.Clear();
	}
	
	/// <summary>
	/// Transactions only change accounts in selectedIds. A transfer subtracts Amount from the
	/// source and adds AmountTo to the destination, which allows the two sides to differ in
	/// currency. A transfer from an unselected account into a selected one counts only as an
	/// inflow. Types other than these three leave the balances unchanged.
	/// </summary>
	private static void ApplyForecastTransaction(DataTransaction transaction, IDictionary<long, double> balances, ISet<long> selectedIds)
	{
		if (transaction.Type == TransactionType.Income)
		{
			if (selectedIds.Contains(transaction.AccountId))
			{
				balances[transaction.AccountId] += transaction.Amount;
			}
		}
		else if (transaction.Type == TransactionType.Expense)
		{
			if (selectedIds.Contains(transaction.AccountId))
			{
				balances[transaction.AccountId] -= transaction.Amount;
			}
		}
		else if (transaction.Type == TransactionType.Transfer)
		{
			if (selectedIds.Contains(transaction.AccountId))
			{
				balances[transaction.AccountId] -= transaction.Amount;
			}
			if (selectedIds.Contains(transaction.AccountToId))
			{
				balances[transaction.AccountToId] += transaction.AmountTo;
			}
		}
	}
	
	/// <summary>
	/// Sums each account's balance after converting it into the target currency at the given date.
	/// An account whose conversion returns null is left out of the total and its currency code is
	/// recorded, so the total then understates the real combined balance. Every account must have a
	/// key in balances, or the lookup throws.
	/// </summary>
	private static double CombinedForecastBalance(IEnumerable<DataAccount> accounts, IReadOnlyDictionary<long, double> balances, string currency, DateOnly date, ISet<string> missingCurrencies)
	{
		double total = 0.0;
		foreach (DataAccount account in accounts)
		{
			double? converted = ConvertCurrency(balances[account.Id], account.CurrencyCode, currency, date);
			if (!converted.HasValue)
			{
				missingCurrencies.Add(account.CurrencyCode);
				continue;
			}
			total += converted.Value;
		}
		return total;
	}
}
