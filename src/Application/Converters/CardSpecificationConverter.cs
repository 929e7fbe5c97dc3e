/*
 * Packs a credential id, a site and the converted door entries and schedules into an
 * OssCardSpecification: an info file holding the credential id and a data file holding validity,
 * site id, schedules and door entries, both adjusted to the site's data file size. Only sites
 * using Mifare technology are supported.
 */
using System;
using System.Collections.Generic;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Services.Cards;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;

namespace Ixdalin.OSSSO.Application.Converters
{
    public static class CardSpecificationConverter
    {
        public static OssCardSpecification PrepareCardSpecification(byte[] credentialId, Site lockSite,
            CardState cardState, TimeSpan customValidity,
            List<DoorInfo> doorInfos, List<DayTimeSchedule> timeSchedules)
        {
            if (credentialId == null)
                throw new ArgumentNullException(nameof(credentialId));
            if (lockSite == null)
                throw new ArgumentNullException(nameof(lockSite));
            if (doorInfos == null)
                throw new ArgumentNullException(nameof(doorInfos));
            if (timeSchedules == null)
                throw new ArgumentNullException(nameof(timeSchedules));

            var infoFile = new MifareInfoFile
            {
                CredentialId = credentialId
            };

            var validity = customValidity;
            // A card with no doors, a non-positive custom validity or any state other than Active
            // gets an expiry one year in the past. Example: Active, 7 days and three doors give
            // now plus 7 days.
            if (doorInfos.Count == 0 || customValidity.TotalSeconds <= 0 ||
                cardState != CardState.Active)
                validity = TimeSpan.FromDays(-365);

            var dataFile = new MifareDataFile
            {
                Validity = DateTime.Now.Add(validity),
                SiteId = lockSite.OssSoId,
                DayTimeSchedules = timeSchedules,
                DoorInfos = doorInfos,
            };

            var cardData = new MifareCardData
            {
                InfoFileData = infoFile,
                DataFile = dataFile
            };

            // Any other technology throws NotSupportedException, after the card data has already
            // been built.
            var cardType = lockSite.CardTechnologyDetails.Type switch
            {
                CardTechnologyType.Mifare => CardType.Mifare,
                _ => throw new NotSupportedException(
                    $"Card type {lockSite.CardTechnologyDetails.Type} not supported")
            };

            var ossCardSpecification = new OssCardSpecification
            {
                CardType = cardType,
                NumberOfOssBytes = (short)lockSite.CardTechnologyDetails.DataFileSize,
                OssInfo = cardData.GetAdjustedInfoFileData(),
                OssData =
                    cardData.GetAdjustedDataFileData(lockSite.CardTechnologyDetails.DataFileSize)
            };
            return ossCardSpecification;
        }
    }
}
