#nullable enable

using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DocumentList)]
public class InventorRetriever : DocumentRetreiverBase
{
   private const uint RpcErrorCode = 2147549450u;

   private readonly Dictionary<string, DocumentInfo> _nameToInfo = new Dictionary<string, DocumentInfo>();

   protected override bool CheckForProcess(ApplicationInfo application)
   {
      // the name of the program, refer to Application Usage in manictime for the proper name.
      return string.Equals(application.ProcessName,
         "Inventor", StringComparison.OrdinalIgnoreCase);
   }

   protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
   {
      var windowTitle = application.WindowTitle ?? string.Empty;

      try
      {
         var documentInfo = GetActiveDocument();
         _nameToInfo[windowTitle] = documentInfo!;
         return documentInfo;
      }
      catch (COMException e) when ((uint)e.ErrorCode == RpcErrorCode)
      {
         // Inventor is busy and asks to be called later: answer with what was found for this window.
         return _nameToInfo.GetValueOrDefault(windowTitle);
      }
      catch (Exception e)
      {
         ApplicationLog.WriteError(e);
         return null;
      }
   }

   private DocumentInfo? GetActiveDocument()
   {
      DocumentInfo? documentInfo = null;

      // get the COM object
      dynamic? autoDeskProgram = null;

      try
      {
         // the name of the com object in which deals with Autodesk Running documents.
         autoDeskProgram = MarshalEx.GetActiveObject("Inventor.Application");

         var activeDocument = ReflectionDynamicWrapperExtension.Dyn(autoDeskProgram).ActiveDocument;
         var documentFullName = ReflectionDynamicWrapperExtension.Dyn(activeDocument).FullName;

         // A new unsaved document can have an empty FullName, so no document is reported rather
         // than one with a blank path.
         if (string.IsNullOrEmpty(documentFullName))
         {
            return null;
         }

         documentInfo = new DocumentInfo
         {
            DocumentGroupName = Path.GetFileName(documentFullName),
            DocumentName = documentFullName, // the whole path of the name.
            DocumentType = "Inventor File" // the tooltip that appears when showing the name in the Timeline (Visual Aid)
         };
      }
      finally
      {
         // Release only when the lookup succeeded; if GetActiveObject threw because the
         // application isn't running, nothing was acquired and the exception still propagates
         // after this block.
         if (autoDeskProgram != null)
         {
            Marshal.ReleaseComObject(autoDeskProgram);
         }
      }

      return documentInfo;
   }
}
