/*
 * Asks a registered COM component, created by ProgID, to read the slots of the given PKCS#11
 * library, and converts the certificates it returns into a JSON slot list for the client. On
 * success each slot becomes an object holding its index and a list of certificate subjects, each
 * marked by its key usage. If the component reports failure, its own error message and code are
 * passed back. Any exception is turned into a prefixed message with the default code. The
 * component instance is always released in the finally block.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
namespace EvmeZa
{
    partial class TelroVo
    {
        /**
        * <summary>
        * p11에 설정한 pkcs11로 업무용2.0(HTS2.0)과 VID인증서(VIDKICA)을 복호화 가능한 슬롯에 로그인 한 경우에 로그인한 슬롯의 정보를 얻어 오는 함수
        *  
        * 용어 
        * HTS = Home Trading System(업무용2.0) 
        * VID = Virtual ID(VID인증서, 가상ID)
        * 
        * HTS Slot Count 예제
        *  Slot
        *       1 - IDP3009/30031544 (jMz15u7VMQel)
        *       2 - IDP3009/30031555 (WmHXc51HlW9e)
        *       
        * VID Slot Count 예제
        *  Slot
        *       0 - VID(VIDKICA) slot
        *
        *
        * * p11dll. pkcs#11 dll이 위치해 있는 path를 포함하는 string 
        * </summary>
        * 
        * <returns>
        * slotInfoObject은 Newtonsoft.Json.Linq.JObject 타입으로 NancyGetSlotInfo 시 클라이언트로 전달되는 Response 
        * true/false는 정상 수행 여부이며 결과 해석시 응답 데이터가 Success/Fail 형태로 번역됨
        *  Response Exam ( Avast 로그인하지 않았을 때 )
        *   Success
        *   {
        *       "status": "Success",
        *       "p11": "HCAPKCS11.dll",
        *       "slots": [{
        *               "index": 0,
        *               "subjects": []
        *
        *   Response Exam ( True Key 로그인 했을때 )
        *   {
        *       "status": "Success",
        *       "p11": "ASTXCSPDll.dll",
        *       "slots": [{
        *               "index": 0,
        *               "subjects": ["TrueKey Packaging Cert_TQO_0::TK_Device_IO::550102369"]
        *           }
        *       ]
        *   }
        *
        *   Fail
        *        {
        *           "status": "Fail",
        *           "p11": "",
        *           "slots": [],
        *           "error":{
        *              "message": "exception message",
        *              "code": "AT9102"
        *           }
        *       }
        * </returns>
        */
        static public bool GetSlotInfo(string p11, out JObject slotInfoObject, out string message, out string code)
        {
            // Declared outside the try block so the finally block can release the component on
            // every exit path.
            Type AtxType = null;
            dynamic Atx = null;

            // All out parameters are set before the try block, so every return leaves them
            // defined; on failure slotInfoObject stays an empty object.
            slotInfoObject = new JObject();
            code = Resource.NancyCodeDefault;
            message = "";

            try
            {
                // A null type means the ProgID could not be resolved; the exception thrown here
                // ends in the catch block, which returns false with the prefixed message.
                AtxType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (AtxType == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }
                Atx = Activator.CreateInstance(AtxType);
                if (Atx == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }

                // When the component reports failure, its own message and code are returned; the
                // finally block still calls Finalize.
                if (!Atx.ServiceGetSlotInfo(p11))
                {
                    message = Atx.GetErrorMessage();
                    code = Atx.GetErrorCode();

                    return false;
                }
                else
                {
                    // Each element stands for one slot, and its string form is a comma-separated
                    // list of Base64 certificates; a null array makes the Length access below
                    // throw, which the catch block handles.
                    object[] certificates = Atx.certificates;

                    // This is an exact, case-sensitive match; for this library the result is
                    // always one slot 0 with no subjects, whatever the component returned.
                    if (p11.Equals("HCAPKCS11.dll"))
                    {

                        JObject item = new JObject();
                        item.Add(MessageResource.Schema.slotNo.ToString(), 0);
                        item.Add(MessageResource.Certificate.subjects.ToString(), new JArray());
                        JArray arr = new JArray();
                        arr.Add(item);

                        slotInfoObject.Add(MessageResource.Schema.pkcs11.ToString(), p11);
                        slotInfoObject.Add(MessageResource.Schema.slots.ToString(), arr);
                    }
                    else
                    {
                        int length = certificates.Length;
                        JArray arr = new JArray();
                        for (int i = 0; i < length; i++)
                        {
                            // RemoveEmptyEntries skips empty pieces, so an empty slot string still
                            // yields a slot entry with an empty subject list.
                            string[] subjects = certificates[i].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            JArray arrSubjects = new JArray();
                            foreach (string subject in subjects)
                            {
                                // A piece that is not valid Base64, or not a valid certificate,
                                // throws and aborts the whole call through the catch block.
                                byte[] raw = BrameroUtility.DecodeBase64(subject);
                                X509Certificate2 x509 = new X509Certificate2(raw);

                                string prefix = "";
                                bool isSignCert = false;
                                foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in x509.Extensions)
                                {
                                    // This is the basic constraints extension; its CA flag decides
                                    // below whether the certificate is listed.
                                    if (extension.Oid.Value.Equals("2.5.29.19"))
                                    {
                                        X509BasicConstraintsExtension basic =
                                            (X509BasicConstraintsExtension)extension;
                                        isSignCert = basic.CertificateAuthority;
                                    }

                                    // For key usage, signing takes priority and encryption is
                                    // added to it. For example, DigitalSignature plus
                                    // KeyEncipherment gives "(sign,encrypt)-", while
                                    // KeyEncipherment alone gives "(encrypt)-". A certificate
                                    // without this extension keeps an empty prefix.
                                    if (extension.Oid.Value.Equals("2.5.29.15"))
                                    {
                                        X509KeyUsageExtension key = (X509KeyUsageExtension)extension;

                                        if ((key.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0)
                                        {
                                            prefix = "(sign)-";
                                            if ((key.KeyUsages & X509KeyUsageFlags.DataEncipherment) != 0 ||
                                                (key.KeyUsages & X509KeyUsageFlags.KeyEncipherment) != 0)
                                            {
                                                prefix = "(sign,encrypt)-";
                                                // 사이닝, 인크립트인증서
                                            }
                                        }
                                        else if ((key.KeyUsages & X509KeyUsageFlags.DataEncipherment) != 0 ||
                                                    (key.KeyUsages & X509KeyUsageFlags.KeyEncipherment) != 0)
                                        {
                                            prefix = "(encrypt)-";
                                            // 인크립트 인증서
                                        }   
                                    }
                                }
                                // Certificates whose basic constraints mark them as a certificate
                                // authority are left out, so only the other certificates appear in
                                // the subject list.
                                if (isSignCert == false)
                                {
                                    arrSubjects.Add(new JValue(prefix + x509.Subject));
                                }

                            }

                            JObject item = new JObject();
                            // The slot number written here is the position in the certificates
                            // array, not a number supplied by the component.
                            item.Add(MessageResource.Schema.slotNo.ToString(), i);
                            item.Add(MessageResource.Certificate.subjects.ToString(), arrSubjects);
                            arr.Add(item);

                        }

                        slotInfoObject.Add(MessageResource.Schema.pkcs11.ToString(), p11);
                        slotInfoObject.Add(MessageResource.Schema.slots.ToString(), arr);
                    }

                    // Even on success the code comes from the component rather than staying at the
                    // default.
                    code = Atx.GetErrorCode();

                    return true;
                }
            }
            catch (Exception e)
            {
                // The code keeps the default value assigned at the start; only the message carries
                // the exception text, appended after the fixed prefix.
                message = Resource.NancyError;
                message += e.Message;

                return false;
            }
            finally
            {
                if (Atx != null)
                {
                    // Finalize runs after every outcome, including the early return on a component
                    // failure and any exception, as long as the instance was created.
                    Atx.Finalize();
                }
                Atx = null;
            }
        }

    }
}
