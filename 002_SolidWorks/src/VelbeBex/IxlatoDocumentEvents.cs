/*
 * Reads a part's bodies and material, and connects this document object to the part's save,
 * change, selection and destroy events. Attaching and detaching add and remove the same four
 * handlers on whichever model the field holds. The destroy handler marks the document closed and
 * unhooks itself.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace VelbeBex
{
    public partial class IxlatoDocument
    {
        /// <summary>
        /// Reads the part's bodies; a part with a mesh body counts as a mesh.
        /// </summary>
        public void SetBodies()
        {
            PartDoc partDocument = _solidworksDocument as PartDoc;
            // The true argument keeps only visible bodies; for a document that is not a part this
            // stays null.
            object[] bodies = partDocument?.GetBodies2((int)swBodyType_e.swAllBodies, true) as object[];
            // A null result becomes an empty list, so IsMesh comes out false instead of throwing.
            _bodies = bodies?.Cast<IBody2>().ToList() ?? new List<IBody2>();
            IsMesh = _bodies.Any(body => body.IsMeshBody());
            string database;
            Material = partDocument?.GetMaterialPropertyName2("", out database);
        }

        /// <summary>
        /// SetSolidworksDocument detaches from the old model first, so a refresh with the same model
        /// does not hook its events twice.
        /// </summary>
        private void AttachEventHandlers()
        {
            PartDoc partDocument = _solidworksDocument as PartDoc;
            // Other document kinds get no handlers, so DetachEventHandlers does nothing for them.
            if (partDocument != null)
            {
                partDocument.FileSavePostNotify += OnSaved;
                partDocument.ModifyNotify += OnChanged;
                partDocument.UserSelectionPostNotify += OnSelected;
                partDocument.DestroyNotify2 += OnDestroyed;
            }
        }

        /// <summary>
        /// Unhooks whichever model the field holds at call time, so it must run before that field
        /// is replaced.
        /// </summary>
        private void DetachEventHandlers()
        {
            PartDoc partDocument = _solidworksDocument as PartDoc;
            if (partDocument != null)
            {
                partDocument.FileSavePostNotify -= OnSaved;
                partDocument.ModifyNotify -= OnChanged;
                partDocument.UserSelectionPostNotify -= OnSelected;
                partDocument.DestroyNotify2 -= OnDestroyed;
            }
        }

        private int OnDestroyed(int destroyType)
        {
            Logger.Log("IxlatoDocument closed : " + Name, LogLevel.INFO);
            IsOpened = false;
            DetachEventHandlers();
            return _eventSuccessStatus;
        }
    }
}
