namespace EvmeZa
{
    using System;

    /// <summary>
    /// Static wrapper that creates the AtxClient and AtxUtility COM objects by ProgID for each call
    /// and releases them in finally, so no COM state is shared between requests.
    /// </summary>
    partial class TelroVo
    {
        /// <summary>
        /// TelroVo에서 호출 실행할 TelroVoAtx.AtxClient 소프트웨어 실행 메소드 처리(자세한 내용은 TelroVoAtx.AtxClient 참조)
        /// </summary>
        /// <param name="inputData">EncodeTextByCert 메소드를 처리하기 위한 구조체 데이터</param>
        /// <param name="envEncodedData">전자서명 결과값으로 얻을 전자서명 값</param>
        /// <param name="message">메소드 처리에 대한 메세지 내용(성공시 메세지는 값이 없음)</param>
        /// <param name="code">메소드 처리에 대한 코드 값, 이는 GetErrorCode의 결과값을 리턴 받음</param>
        /// <returns>TelroVoAtx.AtxClient 소프트웨어가 TelroVo 에서 요청한 작업을 처리하였으면 true, 아니면 false</returns>
        public static bool EncodeTextByCert(BrameroDTO.EncodeTextByCert inputData, out string envEncodedData, out string message, out string code)
        {
            Type atxClientProgramType = null;
            dynamic atxClientProgram = null;
            Type telroVoAtxUtilityProgramType = null;
            dynamic telroVoAtxUtilityProgram = null;

            //TelroVo에 보낼 데이터
            envEncodedData = "";

            //작업 처리에 대한 결과 메세지
            message = "";

            //작업 처리에 대한 id 값 설정
            code = Resource.NancyCodeDefault;

            try
            {
                //TelroVoAtx.AtxClient 에 요청한 작업을 처리하기 위한 DLL 프로그램을 Com 형태로 불러옴
                atxClientProgramType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");

                //불러오려는 Com 형태의 DLL이 없을 경우
                if (atxClientProgramType == null) throw new Exception(Resource.GetAtxClientNullError);

                //Com 객체 인스턴스 생성
                atxClientProgram = Activator.CreateInstance(atxClientProgramType);

                //생성한 인스턴스가 null 경우, null 에러 처리
                if ((atxClientProgram == null)) throw new Exception(Resource.GetAtxClientNullError);

                //TelroVoAtx.AtxUtility 에 요청한 작업을 처리하기 위한 DLL 프로그램을 Com 형태로 불러옴
                telroVoAtxUtilityProgramType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");

                //불러오려는 Com 형태의 DLL이 없을 경우
                if (telroVoAtxUtilityProgramType == null) throw new Exception(Resource.GetAtxUtilityNullError);

                //Com 객체 인스턴스 생성
                telroVoAtxUtilityProgram = Activator.CreateInstance(telroVoAtxUtilityProgramType);

                //생성한 인스턴스가 null 경우, null 에러 처리
                if ((telroVoAtxUtilityProgram == null)) throw new Exception(Resource.GetAtxUtilityNullError);

                // Both EncodeByCert calls pass the same fixed "1" and 1 arguments; only the data
                // argument differs between the two branches.
                bool isSuccess = false;

                //TelroVoAtx.AtxClient에 요청한 작업 처리하기, 타입은 dynamic
                if (!inputData.codePage.HasValue)
                {
                    //전자서명 기능, codePage가 비어있음
                    isSuccess = atxClientProgram.EncodeByCert(inputData.data, inputData.certList, 1.ToString(), 1);
                }
                else
                {
                    //기존에 UTF-8으로 서명하면서 특수문자 사용시 에러 발생하는 현상을 방지하기 위해 codePage 값이 있으면 해당 코드페이지의 바이트 배열로 변환해서 서명할 수 있도록 처리
                    telroVoAtxUtilityProgram.codePage = inputData.codePage.GetValueOrDefault();
                    // The code page is set on the utility object first, so the conversion of
                    // inputData.data uses it; the returned object, not the original string, is
                    // what gets signed.
                    object encData = telroVoAtxUtilityProgram.BSTR_WideCharToMultiByte(inputData.data); 

                    //전자서명 기능, codePage가 비어있지 않음
                    isSuccess = atxClientProgram.EncodeByCert(encData, inputData.certList, 1.ToString(), 1);
                }
                

                //처리 실패
                if (!isSuccess)
                {
                    // On failure the message and code come from the COM object itself, replacing
                    // the default code set above.
                    message = atxClientProgram.GetErrorMessage();
                    code = atxClientProgram.GetErrorCode();
                    return false;
                }
                else
                {
                    //결과 데이터 값 가져오기
                    envEncodedData = atxClientProgram.envEncodedData;
                    // Even on success the code is read back from the component, so callers get its
                    // code and not the default.
                    code = atxClientProgram.GetErrorCode();
                    return true;
                }               
            }
            catch (Exception ex)
            {
                //오류 발생시 에러 핸들링
                message = Resource.NancyError;
                // Any exception, including a missing ProgID, leaves code at its default and puts
                // the exception text after the NancyError prefix.
                message = message + ex.Message;
                return false;
            }
            finally
            {
                //TelroVoAtx.AtxClient와 TelroVoAtx.AtxUtility은 COM 방식으로 동작하고, 실행 종료가 계속 실패하여 아래 코드가 추가, 실행 종료하도록 처리
                if (atxClientProgram != null) atxClientProgram.Finalize();                
                // Finalize runs only on the client object; the utility reference is just cleared.
                atxClientProgram = null;
                telroVoAtxUtilityProgram = null;
            }
        }        
    }
}
