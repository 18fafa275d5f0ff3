using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Tag data generator for "Values of a scorecard element" tables.
    /// </summary>
    public class ValuesTableDataGenerator : ITableDataGenerator
    {
        private readonly IScoreCardManager scoreCardManager;

        /// <summary>
        /// Creates a new data generator instance.
        /// </summary>
        public ValuesTableDataGenerator(IScoreCardManager managerInstance)
        {
            scoreCardManager = managerInstance;
        }

        /// <summary>
        /// Gets optional start date for filtering data.
        /// </summary>
        public DateTime? StartDate { get; internal set; }

        /// <summary>
        /// Gets optional end date for filtering data.
        /// </summary>
        public DateTime? EndDate { get; internal set; }

        /// <summary>
        /// Gets optional comma separated list of output series.
        /// </summary>
        public string VisibleSeries { get; internal set; }

        /// <summary>
        /// Gets the data for "Values of ..." table from given element.
        /// </summary>
        /// <param name="dataProvider">Source for the data, must support WebServiceDataProvider.</param>
        /// <param name="rootId">Element where values are retrieved (if this is a referring element,
        /// original element is used). Elemen must have valid element value settings.</param>
        public ITableData GetData(ISelvanoDataProviderAdaptor dataProvider, string rootId)
        {
            // The web service provider is overridden only when the manager also implements
            // IObjectManager. Otherwise the manager's own provider is used.
            var managerWithOverride = scoreCardManager as IObjectManager;
            if (managerWithOverride != null)
            {
                managerWithOverride.OverrideWebServiceProvider(dataProvider.WebServiceDataProvider);
            }

            ScoreCardElement element = scoreCardManager.GetScoreCardElement(rootId, false);
            if (element == null)
            {
                return null;
            }

            // A referring element is replaced by its original, and the later null checks apply to
            // that original. Series, periods and the value query all come from the original
            // element.
            if (element.ReferenceElement && !string.IsNullOrEmpty(element.OriginalElementId))
            {
                element = scoreCardManager.GetScoreCardElement(element.OriginalElementId, false);
            }
            if (element == null || element.ElementPeriodLevel == null || element.ElementValueSettings == null)
            {
                return null;
            }

            IList<Series> seriesList = GetSeriesList(element.ElementValueSettings.ValueSeries);
            IList<Period> periodList = GetPeriodList(element.ElementPeriodLevel.Periods);

            return scoreCardManager.GetValues(element.ObjectId, seriesList, periodList);
        }

        private IList<Period> GetPeriodList(IList<Period> originalPeriodList)
        {
            if (StartDate == null && EndDate == null)
            {
                return originalPeriodList;
            }

            // A missing bound becomes the extreme DateTime, so a single given bound still filters.
            // A period is kept only when it starts on or after startDate and ends on or before
            // endDate. Periods that only partly overlap the range are dropped.
            DateTime startDate = StartDate ?? DateTime.MinValue;
            DateTime endDate = EndDate ?? DateTime.MaxValue;

            return
                originalPeriodList.Where(
                    period => period.StartDate.CompareTo(startDate) >= 0 && !(period.EndDate.CompareTo(endDate) > 0))
                    .ToList();
        }

        private IList<Series> GetSeriesList(IList<Series> originalSeriesList)
        {
            IList<Series> seriesList;
            if (string.IsNullOrEmpty(VisibleSeries))
            {
                seriesList = originalSeriesList;
            }
            else
            {
                // Symbols are trimmed and matched case-insensitively, in the order they are
                // listed. Unknown symbols are skipped, and a symbol listed twice adds its series
                // twice. Example: " a, ,B" becomes the series for "a" and "B".
                var symbols = VisibleSeries.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(symbol => symbol.Trim()).ToList();
                seriesList = new List<Series>();
                foreach (string currentSymbol in symbols)
                {
                    Series seriesFromList =
                        originalSeriesList.Where(series => currentSymbol.Equals(series.Symbol, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (seriesFromList != null)
                    {
                        seriesList.Add(seriesFromList);
                    }
                }
            }

            return seriesList;
        }
    }
}
