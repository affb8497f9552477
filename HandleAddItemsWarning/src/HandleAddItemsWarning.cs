using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web;
namespace HandleAddItemsWarning
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class HandleAddItemsWarning : SPItemEventReceiver
    {

        public event EventHandler ItemAddingFire;
        public delegate void OwnerChangedEventHandler(string newOwner);
        public event OwnerChangedEventHandler OwnerChanged;
        // The request's context reaches a receiver's constructor only, not its event methods.
        private readonly HttpContext currentContext = HttpContext.Current;
        /// <summary>
        /// Fired after an item is updated.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties) 
        {

            // The same message text is used by every handler in this class, so changing it here
            // leaves the others unchanged.
            string alertMessage = "Announcements can not be deleted from this list";
            properties.ErrorMessage = alertMessage;              
            // Setting Cancel together with ErrorMessage shows this text to the user instead of a
            // generic error.
            properties.Cancel = true;

            base.ItemUpdated(properties); 

        } 

        /// <summary> 
        /// Fired after the new Item is added to the collection. 
        /// </summary> 
        public override void ItemAdded(SPItemEventProperties properties) 
        {

            string alertMessage = "Announcements can not be deleted from this list";
            properties.ErrorMessage = alertMessage;
            properties.Cancel = true;

            base.ItemAdded(properties); 

        } 


        /// <summary> 
        /// Fired before an attachment is added to a web item. 
        /// </summary> 
        public override void ItemAttachmentAdding(SPItemEventProperties properties) 
        {
            string alertMessage = "Announcements can not be deleted from this list";
            properties.ErrorMessage = alertMessage; 
            // Cancelling in this before-event stops the attachment from being saved, and the user
            // sees ErrorMessage.
            properties.Cancel = true; 
            this.EnableEventFiring();  

            base.ItemAttachmentAdding(properties); 

        } 


        /// <summary> 
        /// Fired after an attachment is added to a web item. 
        /// </summary> 
        public override void ItemAttachmentAdded(SPItemEventProperties properties) 
        { 
            base.ItemAttachmentAdded(properties); 
        } 

        /// <summary>
        /// Fired before a new item is added to the collection (a list or a doc library).
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            base.ItemAdding(properties);

            try
            {

                base.ItemAdded(properties); 
            }
            catch (Exception)
            {
            }

            // Redirect sends the user to listedit.aspx resolved under the layouts folder;
            // UseSource lets a Source value in the request take precedence over that page, and
            // CheckUrl has the target URL checked before the redirect.
            SPUtility.Redirect("listedit.aspx", SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl, currentContext); 

            // SPSite and SPWeb opened here hold unmanaged resources, so the using blocks dispose
            // them when this method leaves, including on an exception.
            using (SPSite site = new SPSite(properties.WebUrl))
            {

                using (SPWeb web = site.OpenWeb())
            {

            }
        }

        }
    }
}
