using System.Windows.Forms;
using CarAPILib;
using ECUConfiguratorLib;

namespace ML2Mini
{
    public partial class ML2Mini : Form
    {
        /// <summary>
        /// Connection states go to ReportProgress, sequence steps to SetStepProgress and finished
        /// sequences to ReportResult.
        /// </summary>
        private void SubscribeExecutorEvents()
        {
            AddConnectionStateHandler(connectionControl, new _IConnectionControlEvents_OnChangeConnectionStateEventHandler(ReportProgress));
            AddSequenceStepHandler(sequenceExecutor, new _ISequenceExecutorEvents_OnSequenceStepEventHandler(SetStepProgress));
            AddSequenceCompleteHandler(sequenceExecutor, new _ISequenceExecutorEvents_OnSequenceCompleteEventHandler(ReportResult));
        }

        /// <summary>Undoes SubscribeExecutorEvents and ConfigureConnection.</summary>
        private void UnsubscribeExecutorEvents()
        {
            RemoveConnectionStateHandler(connectionControl, new _IConnectionControlEvents_OnChangeConnectionStateEventHandler(ReportProgress));
            RemoveSequenceStepHandler(sequenceExecutor, new _ISequenceExecutorEvents_OnSequenceStepEventHandler(SetStepProgress));
            RemoveSequenceCompleteHandler(sequenceExecutor, new _ISequenceExecutorEvents_OnSequenceCompleteEventHandler(ReportResult));
            foreach (DataPoint point in dataPoints.Values)
            {
                RemoveChangeValueHandler(point.response, new _IResponseParameterEvents_OnChangeValueEventHandler(SetDataPointValue));
                RemoveResponseListener(point.response, this);
            }
            dataPoints.Clear();
        }

        private void ReleaseSequenceExecutor()
        {
            sequenceExecutor = null;
        }

        /// <summary>
        /// Listens to the response parameters of the protocol's report group. Each becomes a data
        /// point under its own key, carries that key as its tag and its abbreviation as the label
        /// of the report, and hands its values to SetDataPointValue. The group's name is a hidden
        /// string like the others.
        /// </summary>
        private void ConfigureConnection()
        {
            object group = GetGroupByName(GetParameterGroups(GetProtocolParameters(GetProtocol(carApi.protocolManager))), StringTable.LocalizedStrings.GetString(14440));
            if (group == null)
                return;
            object units = GetUnitsList(group);
            for (uint unitIndex = 0; unitIndex < GetUnitsListCount(units); unitIndex++)
            {
                object unit = GetUnitByIndex(units, unitIndex);
                for (uint index = 0; index < GetExchangeUnitCount(unit); index++)
                {
                    CoResponseParameter parameter = (CoResponseParameter)GetExchangeUnitItem(unit, index);
                    int key = GetEntryCount(dataPoints);
                    SetResponseTag(parameter, key);
                    parameter.Tag = GetAbbreviation(parameter);
                    AddChangeValueHandler(parameter, new _IResponseParameterEvents_OnChangeValueEventHandler(SetDataPointValue));
                    if (!IsResponseListened(parameter))
                        AddResponseListener(parameter, this);
                    DataPoint point = new DataPoint();
                    point.response = parameter;
                    dataPoints.Add(key, point);
                }
            }
        }
    }
}
