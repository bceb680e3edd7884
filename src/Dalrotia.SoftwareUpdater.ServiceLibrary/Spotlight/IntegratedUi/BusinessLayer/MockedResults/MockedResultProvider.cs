/*
 * Serves canned scan and update results read from mocked result files, pausing through an injected
 * sleep service to imitate real scan and update durations. Scan results and update results come
 * from separate files, located through ProductInfo paths. Marking a product as updated rewrites
 * the scan file, which is the file later scan reads come from.
 */
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{
    public class MockedResultProvider : IMockedResultProvider
    {
        private IThreadSleepService threadSleepService;
        private IMockedResultsFileReaderWriter mockedResultsFileReaderWriter;

        public MockedResultProvider() :
           this(new ThreadSleepService(),
                new MockedResultsFileReaderWriter())
        {
        }

        /// <summary>
        /// Lets callers in the same assembly substitute the sleep and file services.
        /// </summary>
        internal MockedResultProvider(IThreadSleepService threadSleepService, IMockedResultsFileReaderWriter mockedResultsFileReaderWriter)
        {
            this.threadSleepService = threadSleepService;
            this.mockedResultsFileReaderWriter = mockedResultsFileReaderWriter;
        }

        public ScanResult GetScanResult(IMockedSettings mockedSettings)
        {
            // The delay comes before the file read.
            threadSleepService.Sleep(mockedSettings.MockedScanDuration);
            return GetScanResult();
        }
        /// <summary>
        /// Returns the same file-backed result without any delay.
        /// </summary>
        public ScanResult GetLastScanResult()
        {
            return GetScanResult();
        }

        /// <summary>
        /// On a match, sleeps for the configured update duration, then copies the restart flag,
        /// error and state code and stamps the current UTC time.
        /// </summary>
        public UpdateResult GetUpdateResult(ProductIdentifier productIdentifier, IMockedSettings mockedSettings)
        {
            MockedUpdateResult mockedResultsFileContainer = mockedResultsFileReaderWriter.Read<MockedUpdateResult>(ProductInfo.FullNewWCFAPIMockedUpdateResultFilePath);

            // Null-conditionals turn a missing file or array into a null dictionary, which leads
            // to the exception below. ToDictionary throws if two entries have equal keys, and keys
            // are equal when their Ids match.
            Dictionary<ProductIdentifier, Result> mockedResultDictionary =
                mockedResultsFileContainer?.UpdatableProductsArray?.ToDictionary(kv => kv.Key, kv => kv.Value);

            if (mockedResultDictionary != null && mockedResultDictionary.ContainsKey(productIdentifier))
            {
                threadSleepService.Sleep(mockedSettings.MockedUpdateDuration);
                return new UpdateResult()
                {
                    Product = productIdentifier,
                    RestartRequired = mockedResultDictionary[productIdentifier].RestartRequired,
                    Error = mockedResultDictionary[productIdentifier].Error,
                    StateCode = mockedResultDictionary[productIdentifier].StateCode,
                    FinishedTimeStamp = DateTimeOffset.UtcNow
                };
            }
            else
            {
                // Reached both when the file yields no dictionary and when the product is not
                // listed.
                throw new Exception("Outdated product cannot be found");
            }
        }

        public void MarkApplicationAsUpdatedInScanResult(ProductIdentifier productIdentifier)
        {
            MockedScanResult mockedScanResult = mockedResultsFileReaderWriter.Read<MockedScanResult>(ProductInfo.FullNewWCFAPIMockedScanResultFilePath);

            // The product is matched on its Id string alone.
            KeyValuePair<ProductIdentifier, Product>?
            result = mockedScanResult?.FoundProductsArray?.First(p => p.Key.Id == productIdentifier.Id);

            // Null when the scan file or its product array is missing, in which case nothing is
            // written.
            if (result != null)
            {
                result.Value.Value.ProductState = ProductState.UpToDate;
                mockedResultsFileReaderWriter.Write(ProductInfo.FullNewWCFAPIMockedScanResultFilePath, mockedScanResult);
            }
        }
        
        /// <summary>
        /// Unlike the update path, this has no null checks, so the scan file must exist and hold a
        /// product array.
        /// </summary>
        private ScanResult GetScanResult()
        {
            MockedScanResult mockedResultsFileContainer = mockedResultsFileReaderWriter.Read<MockedScanResult>(ProductInfo.FullNewWCFAPIMockedScanResultFilePath);

            return new ScanResult()
            {
                FoundProducts = mockedResultsFileContainer.FoundProductsArray.ToDictionary(kv => kv.Key, kv => kv.Value),
                Error = mockedResultsFileContainer.Error,
                FinishedTimeStamp = mockedResultsFileContainer.FinishedTimeStamp,
                RestartRequired = mockedResultsFileContainer.RestartRequired,
                StateCode = mockedResultsFileContainer.StateCode
            };
        }
    }
}
