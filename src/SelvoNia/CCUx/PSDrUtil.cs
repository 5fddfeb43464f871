/*
 * Wraps one PrintScanDoctor object behind calls that find a printer by serial number over the
 * network or over USB, check LEDM support, look up a print queue name, run one diagnostic test and
 * install a printer. Each library call except CanRunDiagnostics and the USB scan runs through
 * Task.Run. The caller then waits on it with a fixed timeout and the caller's cancellation token,
 * so a slow call cannot hold the caller past that limit. Failures come back as null, Unknown or a
 * response carrying an error result. Cancellation sets a canceled status in IISReport unless
 * CCUxUtil reports a timeout or a quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Enums;
using IXVEVO.SupportAssistant.Engine.Utils;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Threading;
using System.Threading.Tasks;
using SelvoNia.Utils;
using SelvoNia.DeviceDiscovery;
using SelvoNia.DeviceDiscovery.USB;

namespace SelvoNia.CCUx
{
  internal class PSDrUtil
  {
    /// <summary>
    /// Created once in the constructor and used by every method; a worker task left running after a
    /// timeout can still be inside it when the next call starts.
    /// </summary>
    PrintScanDoctor _psDoctor = null;
    /// <summary>
    /// Wait limit for each call of both IsDeviceSupportsLedm overloads, GetPrintQueueName and
    /// RunPSDrTest.
    /// </summary>
    int _singleTestTimeout = 3 * 60 * 1000; // 3 minutes = 180000 milliseconds
    /// <summary>
    /// Wait limit used only by InstallPrinterDevice.
    /// </summary>
    int _installDeviceTimeout = 6 * 60 * 1000; // 6 minutes = 360000 milliseconds
    /// <summary>
    /// Wait limit used only by the network discovery in IsPrinterOnline.
    /// </summary>
    int _discoveryTimeout = 2 * 60 * 1000 + 30000; // 2.5 minutes = 150000 milliseconds
		
    internal PSDrUtil()
    {
      _psDoctor = new PrintScanDoctor();
    }

    internal bool CanRunDiagnostics()
    {
      // Called directly, with no task, timeout or catch, so any exception from the library reaches
      // the caller.
      return _psDoctor.CanRunDiagnostics();
    }

    /// <summary>
    /// Returns the network device whose serial number matches, or null on empty input, no match,
    /// timeout, cancellation or any exception. wifiDetectedPrinterModelNames is rewritten only when
    /// discovery reports model names.
    /// </summary>
    internal HPDevice IsPrinterOnline(string serialNumber, CancellationToken cancelToken, ref string wifiDetectedPrinterModelNames)
    {
			try
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("PSDrUtil - IsPrinterOnline() - serialNumber: " + serialNumber);
				}

				// An empty serial number skips discovery entirely and leaves the ref string
				// untouched.
				if (String.IsNullOrEmpty(serialNumber))
				{
					return null;
				}

				HPDevice detectedDevice = null;
        PsdrDeviceMatchingSerialNumResponse response = null;
				// The lambda writes to the local response, so the result is read from that
				// captured variable rather than from the task.
				Task discoverTask = Task.Run(() => response = _psDoctor.DiscoverOnlinePrinterMatchingSerialNumber(serialNumber), cancelToken);
        // On timeout Wait returns false, response stays null and the method returns null. A
        // canceled token throws OperationCanceledException, handled below. A fault inside the
        // discovery call comes out of Wait as an AggregateException and lands in the general
        // catch.
        discoverTask.Wait(_discoveryTimeout, cancelToken);
        if (response != null)
        {
          detectedDevice = response.DetectedDevice;
          if (response.PrinterModelNameList != null && response.PrinterModelNameList.Count > 0)
          {
            // Reset only when names were found, so a value the caller passed in survives a null
            // response or an empty list.
            wifiDetectedPrinterModelNames = String.Empty;
            foreach (string name in response.PrinterModelNameList)
            {
              // Every name gets a trailing separator: names A and B give "A; B; ".
              wifiDetectedPrinterModelNames += name + "; ";
            }
            if (DebugLog.IsDebug)
            {
              DebugLog.LogDebugMessage("PSDrUtil - IsPrinterOnline() - wifiDetectedPrinterModelNames: " + wifiDetectedPrinterModelNames);
            }
          }
          else if (DebugLog.IsDebug)
          {
            DebugLog.LogDebugMessage("PSDrUtil - IsPrinterOnline() - PrinterModelNameList in PsdrDeviceMatchingSerialNumResponse is null or empty!");
          }
        }
				else if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("PSDrUtil - IsPrinterOnline() - DiscoverOnlinePrinterMatchingSerialNumber response is null!");
				}

        return detectedDevice;
			}
      catch (OperationCanceledException ocex)
      {
				// A cancellation counts as a user cancel only when neither the timeout flag nor
				// the quit flag of CCUxUtil is set; otherwise the overall status is left for that
				// other path.
				if (!CCUxUtil.Timeout && !CCUxUtil.ReceivedQuit)
				{
					IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Canceled);
				}
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - IsNetworkPrinterOnline() -  OperationCanceledException: " + ocex.Message);
        }
      }
      catch (Exception ex)
      {
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - IsNetworkPrinterOnline() - Exception: " + ex.Message);
        }
      }

      return null;
    }

    /// <summary>
    /// Asks the library whether the device at ipAddress supports LEDM. errorMessage is set only on
    /// empty input, cancellation or exception; a timeout returns Unknown and leaves errorMessage
    /// unchanged.
    /// </summary>
    internal DeviceLedmSupport IsDeviceSupportsLedm(string ipAddress, CancellationToken cancelToken, ref string errorMessage)
    {
      try
      {
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - IsDeviceSupportsLedm() - ipAddress: " + ipAddress);
        }

        if (String.IsNullOrEmpty(ipAddress))
        {
          errorMessage = "IP address returned by PSDr DiscoverOnlinePrinterMatchingSerialNumber API is empty.";
          return DeviceLedmSupport.Unknown;
        }

        DeviceLedmSupport response = DeviceLedmSupport.Unknown;
				Task discoverTask = Task.Run(() => response = _psDoctor.CheckDeviceSupportsLedm(ipAddress), cancelToken);
        // If the wait times out, response keeps its Unknown start value, which is also what every
        // failure path returns.
        discoverTask.Wait(_singleTestTimeout, cancelToken);

        return response;
      }
      catch (OperationCanceledException ocex)
      {
				if (!CCUxUtil.Timeout && !CCUxUtil.ReceivedQuit)
				{
					IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Canceled);
				}
        errorMessage = "Printer diagnostic is canceled.";
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - IsDeviceSupportsLedm() -  OperationCanceledException: " + ocex.Message);
        }
      }
      catch (Exception ex)
      {
        errorMessage = "Exception - " + ex.Message;
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - IsDeviceSupportsLedm() - Exception: " + ex.Message);
        }
      }

      return DeviceLedmSupport.Unknown;
    }

    /// <summary>
    /// Same check as the IP overload, keyed by a USB product id; there is no empty-input guard
    /// because a uint always has a value.
    /// </summary>
    internal DeviceLedmSupport IsDeviceSupportsLedm(uint pid, CancellationToken cancelToken, ref string errorMessage)
    {
      try
      {
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - IsDeviceSupportsLedm() - pid: " + pid);
        }

        DeviceLedmSupport response = DeviceLedmSupport.Unknown;
        Task discoverTask = Task.Run(() => response = _psDoctor.CheckDeviceSupportsLedm(pid), cancelToken);
        // Timeout returns the Unknown start value; cancellation and faults are handled by the
        // catches below.
        discoverTask.Wait(_singleTestTimeout, cancelToken);
        return response;
      }
      catch (OperationCanceledException ocex)
      {
        if (!CCUxUtil.Timeout && !CCUxUtil.ReceivedQuit)
        {
          IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Canceled);
        }
        errorMessage = "Printer diagnostic is canceled.";
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - IsDeviceSupportsLedm() -  OperationCanceledException: " + ocex.Message);
        }
      }
      catch (Exception ex)
      {
        errorMessage = "Exception - " + ex.Message;
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - IsDeviceSupportsLedm() - Exception: " + ex.Message);
        }
      }

      return DeviceLedmSupport.Unknown;
    }

    /// <summary>
    /// Scans USB printers synchronously, with no timeout or token, and returns the first device
    /// whose serial matches, or null.
    /// </summary>
    internal DeviceClass IsUSBPrinterConnected(string serialNumber)
    {
			try
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("PSDrUtil - IsUSBPrinterConnected() - serialNumber: " + serialNumber);
				}

				// Without this guard an empty serial could match a device whose serial field is
				// also empty.
				if (String.IsNullOrEmpty(serialNumber))
				{
					return null;
				}

				USBPrinterDetecter detector = new USBPrinterDetecter();
		    detector.Detect();
		    List<DeviceClass> printers = detector.GetUSBPrinters();
		    if (printers != null && printers.Count > 0)
		    {
          foreach (DeviceClass device in printers)
          {
            string devSerialNumber = CommonUtils.FormatSerialNumber(device.SerialNumber);
            // Matches case-insensitively against either the full serial or the formatted one, so a
            // caller may pass either form.
            if (String.Compare(serialNumber, device.FullSerialNumber, true) == 0 || String.Compare(serialNumber, devSerialNumber, true) == 0)
            {
              return device;
            }
          }
		    }
			}
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("PSDrUtil - IsUSBPrinterConnected() - Exception: " + ex.Message);
				}
			}

      return null;
    }


    /// <summary>
    /// Looks up the print queue for a serial number. An empty serial gives a non-null response with
    /// RetrieveInfoError, while timeout, cancellation and exceptions give null, so callers must
    /// handle both shapes.
    /// </summary>
    internal PsdrRetrievePrintQueueNameResponse GetPrintQueueName(string serialNumber, bool isPrinterDiagnostics, CancellationToken cancelToken)
    {
			try
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("PSDrUtil - GetPrintQueueName() - serialNumber: " + serialNumber);
				}

        PsdrRetrievePrintQueueNameResponse response = null;
        if (String.IsNullOrEmpty(serialNumber))
        {
          response = new PsdrRetrievePrintQueueNameResponse();
          response.Result = RetrievePrintQueueNameResult.RetrieveInfoError;
          return response;
        }

				Task discoverTask = Task.Run(() => response = _psDoctor.RetrievePrintQueueNamefromSerialNumber(serialNumber), cancelToken);
        // On timeout response stays null and is returned as null.
        discoverTask.Wait(_singleTestTimeout, cancelToken);
				if (DebugLog.IsDebug)
				{
					if (response != null)
					{
						string respStr = SerializeUtil.Serialize(response);
						DebugLog.LogDebugMessage("PSDrUtil - GetPrintQueueName() - RetrievePrintQueueNamefromSerialNumber response: " + respStr);
					}
					else if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("PSDrUtil - GetPrintQueueName() - RetrievePrintQueueNamefromSerialNumber response is null!");
					}
				}

				return response;
			}
      catch (OperationCanceledException ocex)
      {
				if (!CCUxUtil.Timeout && !CCUxUtil.ReceivedQuit)
				{
					// isPrinterDiagnostics picks which flow is marked as canceled, so the same
					// lookup can serve the printer diagnostics flow and the Windows updates flow.
					if (isPrinterDiagnostics)
					{
						IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Canceled);
					}
					else
					{
						IISReport.SetStatus(IISReport.OverallStatus.WindowsUpdatesDiagnostics_Canceled);
					}
				}
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - GetPrintQueueName() -  OperationCanceledException: " + ocex.Message);
        }
      }
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("PSDrUtil - GetPrintQueueName() - Exception: " + ex.Message);
				}
			}

      return null;
    }

    /// <summary>
    /// Runs one test and returns its converted result. It returns DiagnoseTimeout on timeout and
    /// DiagnoseError when the test or the wait throws. It returns null on cancellation, or when the
    /// task ends without error but gives no response.
    /// </summary>
    internal DiagnosticResult RunPSDrTest(TestId testID, CancellationToken cancelToken, string serialNumber, string queueName)
    {
			if (DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("PSDrUtil - RunPSDrTest() - ENTRY : testID = " + testID + ", serialNumber = " + serialNumber + ", queueName = " + queueName);
			}

      // Stays null on the cancellation path, which is why the method can return null.
      DiagnosticResult result = null;
			try
			{
        PsdrTestResponse testResponse = null;
        bool testFailed = false;
        // The inner catch keeps a failure of RunSingleTest inside the task, so Wait returns true
        // and the outcome is decided by testFailed and the null check on testResponse rather
        // than by an AggregateException.
        Task testTask = Task.Run(() =>  // Need this try-catch block in case printer offline
          {
            try
            {
              PsdrTestRequest request = new PsdrTestRequest();
              request.Id = testID;
              request.Type = RequestType.Default;
              request.PrintQueueName = queueName;
              request.SerialNumber = serialNumber;
              Stopwatch sw = new Stopwatch();
              sw.Start();
              testResponse = _psDoctor.RunSingleTest(request);
              sw.Stop();
              if (DebugLog.IsDebug)
              {
                DebugLog.LogDebugMessage("PSDrUtil - RunPSDrTest() - Time elapsed for RunSingleTest: " + sw.Elapsed);
              }

            }
            catch (Exception ex)
            {
              // Only this flag is written here; status and result are set below, and only when
              // the task finished within the timeout.
              testFailed = true;
              if (DebugLog.IsDebug)
              {
                DebugLog.LogDebugMessage("PSDrUtil - RunPSDrTest() - Exception from " + testID + " task: " + ex.Message);
              }
            }

          }, cancelToken);
				// Wait returns false when the timeout elapses first; the worker task is not
				// stopped and keeps running in the background, but its testResponse and testFailed
				// are read only when it finished in time.
				if (testTask.Wait(_singleTestTimeout, cancelToken))
        {
          if (DebugLog.IsDebug)
          {
            DebugLog.LogDebugMessage("PSDrUtil - RunPSDrTest() - " + testID + " test completed.");
          }
          // A task that threw inside its own catch leaves testResponse null and testFailed set,
          // so result is DiagnoseError and the ?? keeps that error instead of returning null.
          if (testFailed)
          {
            // The failure status is set here as well as the result, so the overall report reflects
            // a test that threw.
            IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Failed);
            result = new DiagnosticResult(testID, Hp.PrintScanDoctor.Enums.DiagnoseResult.DiagnoseError);
          }
          result = ConvertToDiagnosticResult(testResponse) ?? result;
        }
        else
        {
          // Timeout is reported both in the overall status and in the returned result, so callers
          // need not check the status separately.
          IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Timeout);
          if (DebugLog.IsDebug)
          {
            DebugLog.LogDebugMessage("PSDrUtil - RunPSDrTest() - " + testID + " test timed out.");
          }
          result = new DiagnosticResult(testID, Hp.PrintScanDoctor.Enums.DiagnoseResult.DiagnoseTimeout);
        }
			}
		  catch (OperationCanceledException ocex)
		  {
				if (!CCUxUtil.Timeout && !CCUxUtil.ReceivedQuit)
				{
					IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Canceled);
				}
				if (DebugLog.IsDebug)
		    {
		      DebugLog.LogDebugMessage("PSDrUtil - RunPSDrTest() - OperationCanceledException (" + testID + "): " + ocex.Message);
		    }
		  }
		  catch (Exception ex)
		  {
				// Reached when Wait rethrows a fault that escaped the inner catch, for example one
				// raised before the test body started.
				IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Failed);
				if (DebugLog.IsDebug)
		    {
		      DebugLog.LogDebugMessage("PSDrUtil - RunPSDrTest() - Exception (" + testID + "): " + ex.Message);
		    }
        result = new DiagnosticResult(testID, Hp.PrintScanDoctor.Enums.DiagnoseResult.DiagnoseError);
		  }

			if (DebugLog.IsDebug)
			{
				string resultStr = SerializeUtil.Serialize(result);
				DebugLog.LogDebugMessage("PSDrUtil - RunPSDrTest() - " + testID + " test result: " + resultStr);
			}

			return result;
		}

    /// <summary>
    /// Copies a library test response into the result type used here, storing each enum both as its
    /// int value and as its name. Returns null for a null response so RunPSDrTest can fall back to
    /// its own result.
    /// </summary>
    private DiagnosticResult ConvertToDiagnosticResult(PsdrTestResponse psdrTestResponse)
    {
      if (psdrTestResponse == null)
      {
        return null;
      }

      DiagnosticResult newResult = new DiagnosticResult();
      newResult.Id = (int)psdrTestResponse.Id;
      // Enum.GetName gives null for a value that is not defined in the enum, so a name field can
      // be null while its int field is set.
      newResult.Name = Enum.GetName(typeof(TestId), psdrTestResponse.Id);
      newResult.TimeElapsed = psdrTestResponse.TimeElapsed;
      // Missing diagnose or fix information stays null in the result rather than becoming an empty
      // object; the same holds for each list below.
      if (psdrTestResponse.DiagnoseInfo != null)
      {
        newResult.DiagnoseInfo = new DiagnoseInformation();
        newResult.DiagnoseInfo.Result = (int)psdrTestResponse.DiagnoseInfo.Result;
        newResult.DiagnoseInfo.ResultName = Enum.GetName(typeof(DiagnoseResult), psdrTestResponse.DiagnoseInfo.Result);
        // The diagnose text is looked up from the test id, not taken from the response.
        newResult.DiagnoseInfo.DiagnoseStr = CCUxCommon.GetDiagnoseStr(psdrTestResponse.Id);

        if (psdrTestResponse.DiagnoseInfo.DetectedProblemList != null)
        {
          newResult.DiagnoseInfo.DetectedProblemList = new List<DetectedProblem>();
          foreach (DetectedProblemInfo psdrProblem in psdrTestResponse.DiagnoseInfo.DetectedProblemList)
          {
            DetectedProblem newProblem = new DetectedProblem();
            newProblem.ProblemId = (int)psdrProblem.ProblemId;
            newProblem.ProblemName = Enum.GetName(typeof(DetectedProblemId), psdrProblem.ProblemId);
            newProblem.ProblemStr = psdrProblem.ProblemStr;
            newResult.DiagnoseInfo.DetectedProblemList.Add(newProblem);
          }
        }
      }
      // Fix information is converted independently of diagnose information, so a result may carry
      // either, both or neither.
      if (psdrTestResponse.FixInfo != null)
      {
        newResult.FixInfo = new FixInformation();
        newResult.FixInfo.Result = (int)psdrTestResponse.FixInfo.Result;
        newResult.FixInfo.ResultName = Enum.GetName(typeof(FixResult), psdrTestResponse.FixInfo.Result);
        newResult.FixInfo.Message = psdrTestResponse.FixInfo.Message;
        if (psdrTestResponse.FixInfo.AttemptedFixActionList != null)
        {
          newResult.FixInfo.AttemptedFixActionList = new List<FixAction>();
          foreach (FixActionInfo psdrFixAction in psdrTestResponse.FixInfo.AttemptedFixActionList)
          {
            FixAction newAction = new FixAction();
            newAction.ProblemId = (int)psdrFixAction.ProblemId;
            newAction.ProblemName = Enum.GetName(typeof(DetectedProblemId), psdrFixAction.ProblemId);
            newAction.ActionId = (int)psdrFixAction.ActionId;
            newAction.ActionName = Enum.GetName(typeof(FixActionId), psdrFixAction.ActionId);
            newAction.Status = (int)psdrFixAction.Status;
            newAction.StatusName = Enum.GetName(typeof(FixActionStatus), psdrFixAction.Status);
            newAction.ActionStr = psdrFixAction.ActionStr;
            newResult.FixInfo.AttemptedFixActionList.Add(newAction);
          }
        }
      }

      return newResult;
    }

    /// <summary>
    /// Installs a printer using UUID, ipAddress or both; only both being empty is rejected up
    /// front. Returns the library response, a locally built Error or Timeout response, or null if
    /// canceled before the worker stored anything.
    /// </summary>
    internal PsdrInstallPrinterResponse InstallPrinterDevice(string UUID, string ipAddress, CancellationToken cancelToken)
    {
			if (DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("PSDrUtil - InstallPrinterDevice() - ENTRY : UUID = " + UUID + "; ipAddress = " + ipAddress);
			}

      PsdrInstallPrinterResponse installPrinterResponse = null;
      // Either identifier alone is enough, so this check uses && rather than ||.
      if (String.IsNullOrEmpty(UUID) && String.IsNullOrEmpty(ipAddress))
      {
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - InstallPrinterDevice() - Invalid UUID and IP address. Return.");
        }

        installPrinterResponse = new PsdrInstallPrinterResponse();
        installPrinterResponse.Result = PsdrInstallResult.InvalidParameters;
        installPrinterResponse.Message = "Both UUID and IP address are empty.";
        return installPrinterResponse;
      }
			
			try
			{
        if (Task.Run(() =>
        {
          try
          {
            PsdrInstallRequest request = new PsdrInstallRequest();
            request.UUId = UUID;
            request.IpAddress = ipAddress;
            // The handler is attached to a new request each call, so handlers do not pile up
            // across installs.
            request.UpdateDriverResponse += InstallRequest_UpdateDriverResponse;
            installPrinterResponse = _psDoctor.InstallPrinterDevice(request);
          }
          catch (Exception ex)
          {
            if (DebugLog.IsDebug)
            {
              DebugLog.LogDebugMessage("PSDrUtil - InstallPrinterDevice() - Exception from InstallPrinterDevice task: " + ex.Message);
            }

            // Exceptions inside the task are turned into an Error response here, so Wait returns
            // true and the completed branch keeps this response.
            IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Failed);
            installPrinterResponse = new PsdrInstallPrinterResponse();
            installPrinterResponse.Result = PsdrInstallResult.Error;
            installPrinterResponse.Message = ex.Message;
          }
        }, cancelToken).Wait(_installDeviceTimeout, cancelToken))
        {
          if (DebugLog.IsDebug)
				  {
				    DebugLog.LogDebugMessage("PSDrUtil - InstallPrinterDevice() - Completed.");
				  }
        }
        else
        {
          if (DebugLog.IsDebug)
				  {
				    DebugLog.LogDebugMessage("PSDrUtil - InstallPrinterDevice() - Timeout.");
				  }
          // The timeout response is built here because installPrinterResponse is still null when
          // the wait gives up first.
          installPrinterResponse = new PsdrInstallPrinterResponse();
          installPrinterResponse.Result = PsdrInstallResult.Timeout;
          installPrinterResponse.Message = "The installation of printer device timed out after 3 minutes.";
        }
			}
      catch (OperationCanceledException ocex)
      {
        if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - InstallPrinterDevice() - Canceled: " + ocex.Message);
        }
      }
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("PSDrUtil - InstallPrinterDevice() - Exception: " + ex.Message);
				}

				// Covers faults that reach Wait itself, and sets the same status and Error shape
				// as the in-task catch.
				IISReport.SetStatus(IISReport.OverallStatus.PrinterDiagnostics_Failed);
        installPrinterResponse = new PsdrInstallPrinterResponse();
				installPrinterResponse.Result = PsdrInstallResult.Error;
        installPrinterResponse.Message = ex.Message;
			}

			if (DebugLog.IsDebug)
			{
				string respStr = SerializeUtil.Serialize<PsdrInstallPrinterResponse>(installPrinterResponse);
				DebugLog.LogDebugMessage("PSDrUtil - InstallPrinterDevice() - install printer response: " + respStr);
			}

			return installPrinterResponse;
    }

    /// <summary>
    /// Receives driver update progress raised during an install, is used only for logging, and
    /// never changes the install result.
    /// </summary>
    private void InstallRequest_UpdateDriverResponse(PsdrUpdateDriverResponse response)
    {
      if (response != null)
      {
        string respStr = SerializeUtil.Serialize<PsdrUpdateDriverResponse>(response);
				if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - InstallRequest_UpdateDriverResponse() - InstallRequest_UpdateDriverResponse response: " + respStr);
        }
      }
      else
      {
				if (DebugLog.IsDebug)
        {
          DebugLog.LogDebugMessage("PSDrUtil - InstallRequest_UpdateDriverResponse() - InstallRequest_UpdateDriverResponse response is null! ");
        }
      }
    }
	}
}
