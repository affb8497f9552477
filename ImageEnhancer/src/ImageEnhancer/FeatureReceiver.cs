/*
 * Receives activation of the feature; the activation handler takes no action.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ImageEnhancer
{
    class FeatureReceiver:SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }
        
    }
}
