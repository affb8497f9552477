/*
 * Defines a SharePoint text field that renders through ImageEnhancerControl, stores its values
 * upper-cased and switches attachments off on its list. Attachments are disabled in memory
 * whenever the control is rendered, and disabled and saved when the field is added.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace ImageEnhancer
{
    public class ImageEnhancerCustomField : SPFieldText
    {
        #region constructors

        public ImageEnhancerCustomField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
        }

        public ImageEnhancerCustomField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }

        #endregion constructors

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                // No Update call follows, so this change applies only to the list object in the
                // current context and is not saved.
                SPContext.Current.List.EnableAttachments = false;

                BaseFieldControl imageField = new ImageEnhancerControl();
                // Binds the new control to this field through its internal name.
                imageField.FieldName = this.InternalName;
                return imageField;
            }
        }

        public override string GetValidatedString(object value)
        {
            // Stored values are upper-cased, so "abc" is saved as "ABC"; a null value stays null.
            return value == null ? null : value.ToString().ToUpper();
        }

        #region SPField life cycle

        ~ImageEnhancerCustomField()
        {
            try
            {
            }
            catch (Exception)
            {
            }
        }

        public override void OnAdded(SPAddFieldOptions op)
        {
            // Turns attachments off and saves that before base.OnAdded runs, on the list the field was added to.
            this.ParentList.EnableAttachments = false;
            this.ParentList.Update();

            base.OnAdded(op);
        }

        public virtual void FieldAdded(SPListEventProperties properties)
        {
            // Repeats the switch-off and save from OnAdded, using ParentList and ignoring the
            // properties argument.
            this.ParentList.EnableAttachments = false;
            this.ParentList.Update();
        }

        #endregion SPField life cycle        
    }
}
