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
		ForecastChartState state = new ForecastChartState { owner = this };
		// Non-Pro users get an early return that leaves the existing collections and model
		// untouched.
		if (!IsPro)
		{
			return;
		}
		state.today = DateOnly.FromDateTime(DateTime.Today);
		// AddDays(29) with an inclusive loop gives exactly 30 plotted days.
		DateOnly dateTo = SelectedForecastHorizon switch
		{
			ForecastHorizonKind.Days30 => state.today.AddDays(29),
			ForecastHorizonKind.Months3 => state.today.AddMonths(3),
			ForecastHorizonKind.Months6 => state.today.AddMonths(6),
			ForecastHorizonKind.Months12 => state.today.AddMonths(12),
			_ => DateOnly.FromDateTime(ForecastCustomEnd.Date)
		};
		state.end = dateTo;
		// The horizon is clamped to the range from today to five years ahead. A custom end in the
		// past gives a single-day forecast.
		if (state.end < state.today)
		{
			state.end = state.today;
		}
		if (state.end > state.today.AddYears(5))
		{
			state.end = state.today.AddYears(5);
		}
		state.currency = SelectedReportCurrencyCode;
		if (string.IsNullOrWhiteSpace(state.currency))
		{
			state.currency = DataSettings.Shared.BaseCurrencyCode;
		}
		// A null selection means all accounts. An empty set selects none and hits the "select an
		// account" message below.
		List<DataAccount> list = (_main.SelectedAccountIds == null) ? DataCenter.Shared.Accounts.ToList() : DataCenter.Shared.Accounts.Where(state.IsSelectedAccount).ToList();
		state.selectedIds = list.Select(a => a.Id).ToHashSet();
		IReadOnlySet<long> selection = _main.SelectedAccountIds;
		ForecastAccountsText = (selection == null) ? Resources.Text_AllAccounts : ((selection.Count == 0) ? Resources.Text_NoAccounts : string.Format(Resources.Text_AccountsCount, selection.Count));
		ForecastAccounts.Clear();
		ForecastAlerts.Clear();
		ForecastEvents.Clear();
		// The events list is rebuilt on every run. PublishForecastEvents at the end fills the
		// visible list from it.
		_allForecastEvents = new List<ForecastEventEntry>();
		ForecastShowingAllEvents = false;
		if (list.Count == 0)
		{
			ForecastMessage = Resources.Text_ForecastSelectAccount;
			ForecastHasMessage = true;
			ForecastModel = new PlotModel();
			return;
		}
		if (string.IsNullOrWhiteSpace(state.currency))
		{
			ForecastMessage = Resources.Text_ForecastSetBaseCurrency;
			ForecastHasMessage = true;
			ForecastModel = new PlotModel();
			return;
		}
		List<DataTransaction> all = TransactionRepository.LoadTransactions();
		state.todayEnd = CalendarHelper.UnixTimeDayFinish(state.today.Year, state.today.Month, state.today.Day);
		state.balances = list.ToDictionary(a => a.Id, _ => 0.0);
		foreach (DataTransaction transaction in all.Where(state.IsCompletedUpToToday))
		{
			ApplyForecastTransaction(transaction, state.balances, state.selectedIds);
		}
		// Snapshot of the balances through the end of today, taken before any forecast transaction
		// is applied. It feeds the "current" figures and the 10% Low threshold below.
		Dictionary<long, double> current = new Dictionary<long, double>(state.balances);
		List<DataTransaction> list2 = all.Where(state.IsInForecast).ToList();
		if (ForecastIncludeRecurring)
		{
			list2.AddRange(RecurringRepository.VirtualTransactionsRange(DayKey(state.today), DayKey(state.end)).Where(state.IsSelectedTransaction));
		}
		// Ordering by effective day, then timestamp, then Id gives a stable order for same-day
		// transactions, so the running balances on the events list come out the same on every run.
		List<(DataTransaction Tx, DateOnly Day)> expanded = list2.Select(state.PairWithEffectiveDate)
			.OrderBy(x => x.Item2)
			.ThenBy(x => x.Item1.DateTimeUnix)
			.ThenBy(x => x.Item1.Id)
			.ToList();
		Dictionary<DateOnly, List<(DataTransaction Tx, DateOnly Day)>> occ = expanded.GroupBy(x => x.Day).ToDictionary(g => g.Key, g => g.ToList());
		// Currency codes are collected case-insensitively, so "usd" and "USD" are reported only
		// once.
		HashSet<string> missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Each account's lowest point starts from its value on today. Because the check below uses
		// a strict <, a tie keeps the earlier day.
		state.accountLowest = list.ToDictionary(a => a.Id, state.BalanceOnToday);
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
		// The end date is inclusive. Since end is clamped to no earlier than today, the series
		// always has at least one entry, which is what lets the last-element lookup and MinBy
		// below run safely.
		for (DateOnly current2 = state.today; current2 <= state.end; current2 = current2.AddDays(1))
		{
			HashSet<TransactionType> hashSet = new HashSet<TransactionType>();
			if (occ.TryGetValue(current2, out var value))
			{
				foreach ((DataTransaction Tx, DateOnly Day) current3 in value)
				{
					ApplyForecastTransaction(current3.Tx, state.balances, state.selectedIds);
					hashSet.Add(current3.Tx.Type);
					// The combined balance is recomputed after each transaction, so every event
					// shows the running total at that point and not just the end-of-day value.
					double item = CombinedForecastBalance(list, state.balances, state.currency, current2, missing);
					_allForecastEvents.Add(CreateForecastEvent(current3.Tx, current2, item, state.currency));
				}
			}
			foreach (DataAccount item2 in list)
			{
				if (state.balances[item2.Id] < state.accountLowest[item2.Id].Balance)
				{
					state.accountLowest[item2.Id] = (state.balances[item2.Id], current2);
				}
			}
			double num = CombinedForecastBalance(list, state.balances, state.currency, current2, missing);
			series.Add((current2, num));
			double num2 = DateTimeAxis.ToDouble(current2.ToDateTime(TimeOnly.MinValue));
			state.line.Points.Add(new DataPoint(num2, num));
			if (hashSet.Contains(TransactionType.Income))
			{
				state.incomeMarkers.Points.Add(new ScatterPoint(num2, num));
			}
			if (hashSet.Contains(TransactionType.Expense))
			{
				state.expenseMarkers.Points.Add(new ScatterPoint(num2, num));
			}
			if (hashSet.Contains(TransactionType.Transfer))
			{
				state.transferMarkers.Points.Add(new ScatterPoint(num2, num));
			}
		}
		// The current combined balance uses the snapshot and today's rates. It is the baseline for
		// the net change shown when the balance never goes negative.
		double num3 = CombinedForecastBalance(list, current, state.currency, state.today, missing);
		double value2 = series[series.Count - 1].Item2;
		(DateOnly, double) tuple = series.MinBy(((DateOnly Day, double Balance) x) => x.Balance);
		ForecastCurrentBalanceText = CurrencyFormat.Format(num3, state.currency);
		ForecastProjectedBalanceText = CurrencyFormat.Format(value2, state.currency);
		ForecastProjectedCaption = string.Format(Resources.Text_OnDate, state.end.ToString("d", CultureInfo.CurrentCulture));
		ForecastLowestBalanceText = CurrencyFormat.Format(tuple.Item2, state.currency);
		ForecastLowestBalanceDateText = tuple.Item1.ToString("d", CultureInfo.CurrentCulture);
		// Counts the days whose end-of-day combined balance is below zero. The shortfall value
		// shows the overall minimum, and the caption shows the first negative day.
		int num4 = series.Count(x => x.Balance < 0.0);
		if (num4 > 0)
		{
			var tuple2 = series.First(((DateOnly Day, double Balance) x) => x.Balance < 0.0);
			ForecastRiskTitle = Resources.Title_Shortfall;
			ForecastRiskValueText = CurrencyFormat.Format(tuple.Item2, state.currency);
			ForecastRiskCaption = string.Format(Resources.Text_NegativeDays, tuple2.Day.ToString("d", CultureInfo.CurrentCulture), num4);
			ForecastRiskBrush = AppColors.Expense;
			ForecastAlerts.Add(new ForecastAlertEntry(Resources.Text_CombinedBalanceBelowZero, tuple2.Day.ToString("d", CultureInfo.CurrentCulture) + " · " + CurrencyFormat.Format(tuple2.Balance, state.currency), (Icon)314, AppColors.Expense));
		}
		else
		{
			double num5 = value2 - num3;
			ForecastRiskTitle = Resources.Title_NetChange;
			ForecastRiskValueText = CurrencyFormat.Format(num5, state.currency);
			ForecastRiskCaption = Resources.Text_OverForecastPeriod;
			ForecastRiskBrush = ((!(num5 >= 0.0)) ? AppColors.Expense : AppColors.Income);
		}
		// False sorts before true, so accounts that go negative come first, then the rest in
		// ascending order of their lowest balance.
		foreach (DataAccount item3 in list.OrderBy(state.HasNonNegativeLowest).ThenBy(state.LowestBalance))
		{
			(double Balance, DateOnly Day) tuple3 = state.accountLowest[item3.Id];
			// An account is Low when its lowest point stays non-negative but falls under 10% of
			// its current balance's magnitude. For example, current 1000 and lowest 80 gives Low,
			// while lowest 120 gives Normal. With a current balance of 0 and a lowest of 0, the
			// status is Normal.
			string text = ((!(tuple3.Balance < 0.0)) ? ((!(tuple3.Balance < Math.Abs(current[item3.Id]) * 0.1)) ? Resources.Status_Normal : Resources.Status_Low) : Resources.Status_Negative);
			Brush item = ((!(tuple3.Balance < 0.0)) ? ((text == Resources.Status_Low) ? AppColors.Secondary : AppColors.Income) : AppColors.Expense);
			ForecastAccounts.Add(new ForecastAccountEntry(item3.Id, item3.Name + " · " + item3.CurrencyCode, CurrencyFormat.Format(current[item3.Id], item3.CurrencyCode), CurrencyFormat.Format(state.balances[item3.Id], item3.CurrencyCode), CurrencyFormat.Format(tuple3.Balance, item3.CurrencyCode), tuple3.Day.ToString("d", CultureInfo.CurrentCulture), text, item));
			if (tuple3.Balance < 0.0)
			{
				ForecastAlerts.Add(new ForecastAlertEntry(string.Format(Resources.Text_AccountFallsBelowZero, item3.Name), tuple3.Day.ToString("d", CultureInfo.CurrentCulture) + " · " + CurrencyFormat.Format(tuple3.Balance, item3.CurrencyCode), (Icon)314, AppColors.Expense));
			}
		}
		ForecastAlerts.Add(new ForecastAlertEntry(Resources.Text_LowestCombinedBalance, tuple.Item1.ToString("d", CultureInfo.CurrentCulture) + " · " + CurrencyFormat.Format(tuple.Item2, state.currency), (Icon)1295, AppColors.Secondary));
		if (missing.Count > 0)
		{
			ForecastMessage = string.Format(Resources.Text_ForecastMissingRates, string.Join(", ", missing.Order()));
			ForecastHasMessage = true;
			ForecastAlerts.Add(new ForecastAlertEntry(Resources.Text_MissingExchangeRates, string.Join(", ", missing.Order()), (Icon)314, AppColors.Secondary));
		}
		else if (expanded.Count == 0)
		{
			ForecastMessage = Resources.Text_NoUpcomingTransactions;
			ForecastHasMessage = true;
		}
		else
		{
			ForecastMessage = ((!ForecastIncludeOverdue) ? Resources.Text_ForecastNoteRates : Resources.Text_ForecastNoteOverdue);
			ForecastHasMessage = true;
		}
		PlotModel model = new PlotModel();
		model.Series.Add(state.line);
		// Marker series are added only when they have points, so the legend shows no entries for
		// empty series.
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
		model.Axes.Add(new LinearAxis
		{
			Position = AxisPosition.Left,
			ExtraGridlines = new double[1],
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
		PublishForecastEvents();
	}
	
	/// <summary>
	/// Every call takes a new version number, so when reports are requested in quick succession
	/// only the latest one runs its generation and clears the busy flag. Yielding once at Render
	/// priority and then waiting briefly lets the busy indicator paint before the synchronous
	/// generation blocks the UI thread.
	/// </summary>
	private async void GenerateReport(Action generation)
	{
		int version = ++_reportGenerationVersion;
		IsReportGenerating = true;
		await Application.Current.Dispatcher.InvokeAsync(delegate
		{
		}, DispatcherPriority.Render);
		await Task.Delay(35);
		// A newer request arrived during the wait, so this one is dropped without running.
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
			// An older run must not clear the flag while a newer one is still pending.
			if (version == _reportGenerationVersion)
			{
				IsReportGenerating = false;
			}
		}
	}
	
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
	/// Only the sides that belong to selected accounts are applied. A transfer into an unselected
	/// account therefore lowers the combined balance, and one from an unselected account raises it.
	/// The source is debited by Amount and the destination credited by AmountTo, so the two can
	/// differ.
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
	/// Accounts with no available rate on the given date are left out of the sum, and their
	/// currency code is recorded instead. The result then understates the total, and a "missing
	/// rates" message is shown.
	/// </summary>
	private static double CombinedForecastBalance(IEnumerable<DataAccount> accounts, IReadOnlyDictionary<long, double> balances, string currency, DateOnly date, ISet<string> missingCurrencies)
	{
		double num = 0.0;
		foreach (DataAccount account in accounts)
		{
			double? num2 = ConvertCurrency(balances[account.Id], account.CurrencyCode, currency, date);
			if (!num2.HasValue)
			{
				missingCurrencies.Add(account.CurrencyCode);
				continue;
			}
			num += num2.Value;
		}
		return num;
	}
}
