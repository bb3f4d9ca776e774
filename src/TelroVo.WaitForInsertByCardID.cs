using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// 카드리더기 삽입시
        /// </summary>
		public static bool WaitForInsertByCardID(BrameroDTO.WaitForInsertByCardID inputData, out bool rv, out string message, out string code)
		{
			// Return contract: the bool reports whether the check ran to a verdict; rv carries the
			// verdict. A missing reader or an ID mismatch still returns true with rv false and
			// code Atx_DEFAULT.
			Type atxClientType = null;
			dynamic atxClient = null;
            Type atxUtilityType = null;
            dynamic atxUtility = null;
			bool flag = false;
			rv = false;
            message = "";
            code = Resource.NancyCodeDefault;
			try
			{
				atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
				if (atxClientType == null)
				{
					throw new Exception(Resource.GetAtxClientNullError);
				}
				atxClient = Activator.CreateInstance(atxClientType);
				if (atxClient == null)
				{
					throw new Exception(Resource.GetAtxClientNullError);
				}
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }

				// atr 값에 해당하는 아레스 카드 리더기가 존재하는지 확인 후 카드 ID 획득
				var result = atxUtility.WaitForInsert(inputData.atr, 0, "");
				// No reader matching the given atr is reported as a normal failure, not an error.
				if (result == READER_NOT_FOUND)
				{
					// 지정한 시리얼에 해당하는 아레스 카드 리더기 없음
					rv = false;
				}
				else
				{
					object atrs = new object();
					flag = atxClient.GetAtrs(ref atrs);
					if (flag)
					{
						// Exactly one card must be present; zero or several ATRs fail with
						// ProtectCountLimit, and the finally block still finalizes atxClient.
						if (atxClient.cardAtrsLength != 1)
						{
							message = Resource.ProtectCountLimit;
							return false;
						}
						atxClient.Finalize();
						var vid = atxClient.GetCardID();
						// The protection code is compared against the SHA1 of the card ID, so
						// inputData.protectCode must be in the same form BrameroUtility.SHA1 returns.
						if (BrameroUtility.SHA1(vid).Equals(inputData.protectCode))
						{
							// vid comparison success
							rv = true;
							code = Resource.Atx_DEFAULT;
							return true;
						}
					}
					else
					{
						message = atxClient.GetErrorMessage();
						code = atxClient.GetErrorCode();
						return false;
					}
				}
				code = Resource.Atx_DEFAULT;
                return true;
			}
			catch (Exception e)
			{
                // Every exception, including a missing COM registration, comes back as NancyError
                // plus its message, with code left at NancyCodeDefault.
                message = Resource.NancyError;
                message += e.Message;
				return false;
			}
			finally
			{
                if (atxClient != null)
                {
                    atxClient.Finalize();
                }
				atxClient = null;
                atxUtility = null;
			}
		}
    }
}
