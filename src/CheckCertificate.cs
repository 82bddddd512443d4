/*
 * Decides whether a server certificate presented on a client connection is accepted, pairing a
 * chain check with a per-user certificate store that remembers the first certificate seen for each
 * host. The static constructor looks up the X509 store and chain types by name; if all resolve,
 * validation runs through the reflection wrappers (Validate_v2), otherwise through crypt32
 * P/Invoke calls (Validate_v1). Both paths require the subject to equal "CN=" plus the client's
 * host. They accept a valid chain or a self-signed certificate whose only error is an untrusted
 * root, then compare it with the stored certificate for that host or add it. Callers construct an
 * instance, call Validate, then call Close.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Codice.Channels
{
  // Certificate validation

  //First try to use the 2.0 socket stream cert checking API.
  //If that fails, fall back to this P/Invoke cryptoapi version.
  internal class CheckCertificate
  {
    /// <summary>
    /// Flags for CertOpenStore: 1&lt;&lt;16 = 0x10000 and 1&lt;&lt;14 = 0x4000, which the
    /// constructor combines into 0x14000 to open an existing store belonging to the current user.
    /// </summary>
    const UInt32 CERT_SYSTEM_STORE_CURRENT_USER  = (1<<16);
    const UInt32 CERT_STORE_OPEN_EXISTING_FLAG   = (1<<14);
    /// <summary>
    /// Add disposition that Validate_v1 passes to CertAddEncodedCertificateToStore.
    /// </summary>
    const UInt32 CERT_STORE_ADD_REPLACE_EXISTING = 3;

    /// <summary>
    /// Evaluates to 8&lt;&lt;16 | 7 = 0x80007; Validate_v1 uses it to search certificate subjects
    /// for the client host string.
    /// </summary>
    const UInt32 CERT_FIND_SUBJECT_STR = (8<<16 | 7);

    const UInt32 CERT_CHAIN_REVOCATION_CHECK_CHAIN = (1<<29);

    const UInt32 X509_ASN_ENCODING = 0x00000001;
    const UInt32 PKCS_7_ASN_ENCODING = 0x00010000;
    /// <summary>
    /// 0x00000001 | 0x00010000 = 0x00010001, passed to every crypt32 call here that takes an
    /// encoding type.
    /// </summary>
    const UInt32 ENCODING_TYPE = (X509_ASN_ENCODING | PKCS_7_ASN_ENCODING);

    /// <summary>
    /// dwType for CERT_USAGE_MATCH; combined with an empty usage list, Validate_v1 requests no
    /// particular key usage.
    /// </summary>
    const UInt32 USAGE_MATCH_TYPE_AND = 0;
    const UInt32 USAGE_MATCH_TYPE_OR  = 1;

    /// <summary>
    /// Compared by equality with TrustStatus.dwErrorStatus in Validate_v1; zero means the chain
    /// engine reported no error.
    /// </summary>
    const UInt32 CERT_TRUST_NO_ERROR             = 0;
    const UInt32 CERT_TRUST_IS_SELF_SIGNED       = 0x00000008;
    const UInt32 CERT_TRUST_IS_UNTRUSTED_ROOT    = 0x00000020;

    /// <summary>
    /// Supplies Host; every certificate subject and store entry must match the string "CN=" + Host.
    /// </summary>
    ReusableTcpClient mClient;
    /// <summary>
    /// Holds the X509Store instance only when mSupportedProfile is true; otherwise it stays null
    /// and mStoreHandle is used instead.
    /// </summary>
    Object mCertificateStore; //can't be X509Store, see below
    /// <summary>
    /// Native store handle for the P/Invoke path; it stays IntPtr.Zero if CertOpenStore fails,
    /// which makes Validate_v1 reject every certificate and Close skip the release.
    /// </summary>
    IntPtr mStoreHandle = IntPtr.Zero;

    private static readonly log4net.ILog mLog = log4net.LogManager.GetLogger("Channel");

    // We need to use reflection to access the 2.0 API's even on 2.0, because
    // mono doesn't have them until 1.2.3

    static bool mSupportedProfile = false;

    /// <summary>
    /// Each Type stays null when the assembly lacks it; the static constructor requires all twelve
    /// to be non-null before it chooses the reflection path.
    /// </summary>
    static Type x509store_type = null;
    static Type x509certificate2_type = null;
    static Type x500distinguishedname_type = null;
    static Type x509chain_type = null;
    static Type x509chainpolicy_type = null;
    static Type x509revocationmode_type = null;
    static Type x509chainstatus_type = null;
    static Type x509chainstatusflags_type = null;
    static Type x509certificate2collection_type = null;
    static Type x509certificate2enumerator_type = null;
    static Type storelocation_type = null;
    static Type openflags_type = null;

    /// <summary>
    /// Runs once, before the first use of the class, so the choice of validation path is fixed for
    /// every instance.
    /// </summary>
    static CheckCertificate()
    {
      try
      {
        // Looks the types up by full name in the assembly that defines Socket;
        // Assembly.GetType(string) returns null for a missing name instead of throwing, so the
        // catch only handles unexpected failures.
        Assembly s = Assembly.GetAssembly(typeof(System.Net.Sockets.Socket));
        mLog.DebugFormat("Loaded System assembly: {0}",s.FullName);
        x509store_type = s.GetType("System.Security.Cryptography.X509Certificates.X509Store");
        x509certificate2_type = s.GetType("System.Security.Cryptography.X509Certificates.X509Certificate2");
        x500distinguishedname_type = s.GetType("System.Security.Cryptography.X509Certificates.X500DistinguishedName");
        x509chain_type = s.GetType("System.Security.Cryptography.X509Certificates.X509Chain");
        x509chainpolicy_type = s.GetType("System.Security.Cryptography.X509Certificates.X509ChainPolicy");
        x509revocationmode_type = s.GetType("System.Security.Cryptography.X509Certificates.X509RevocationMode");
        x509chainstatus_type = s.GetType("System.Security.Cryptography.X509Certificates.X509ChainStatus");
        x509chainstatusflags_type = s.GetType("System.Security.Cryptography.X509Certificates.X509ChainStatusFlags");
        x509certificate2collection_type = s.GetType("System.Security.Cryptography.X509Certificates.X509Certificate2Collection");
        x509certificate2enumerator_type = s.GetType("System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator");
        storelocation_type = s.GetType("System.Security.Cryptography.X509Certificates.StoreLocation");
        openflags_type = s.GetType("System.Security.Cryptography.X509Certificates.OpenFlags");
      }
      catch (Exception e)
      {
        // An exception here leaves some type fields null, which sends the check below to the
        // P/Invoke branch.
        mLog.DebugFormat("Assembly load exception: {0}",e.ToString());
      }

      //Having these types exposes X509Store, etc to us via reflection

      if (x509store_type != null &&
          x509certificate2_type != null &&
          x500distinguishedname_type != null &&
          x509chain_type != null &&
          x509chainpolicy_type != null &&
          x509revocationmode_type != null &&
          x509chainstatus_type != null &&
          x509chainstatusflags_type != null &&
          x509certificate2collection_type != null &&
          x509certificate2enumerator_type != null &&
          storelocation_type != null &&
          openflags_type != null)
      {
        mSupportedProfile = true;
        mLog.Debug("Using built in certificate store support");
      }
      else
      {
        mLog.Debug("Having to P/Invoke the cryptoapi to access the certificate store");
      }
    }

    /// <summary>
    /// Opens the named per-user store once for the instance's lifetime. The reflection branch opens
    /// it read-write so Validate_v2 can add certificates, and a failure there escapes from Invoke
    /// wrapped in TargetInvocationException. The P/Invoke branch only logs a failed open.
    /// </summary>
    public CheckCertificate(ReusableTcpClient client, String name)
    {
      mClient = client;

      //Can't easily add X509Store or X509Certificate2 as a normal
      //variable, since this will cause jit to attempt to load them
      //and fail
      if ( mSupportedProfile )
      {
        mCertificateStore = X509Store_ctor(name, StoreLocation_CurrentUser());

        X509Store_Open(mCertificateStore, OpenFlags_ReadWrite());
      }
      else
      {
        // Evaluates to 0x10000 | 0x4000 = 0x14000; the "System" provider then opens the store
        // called name.
        UInt32 flags = (CERT_SYSTEM_STORE_CURRENT_USER | 
                        CERT_STORE_OPEN_EXISTING_FLAG);

        // Open per-user X509 certificate store
        mStoreHandle = CertOpenStore("System", ENCODING_TYPE, 
                                     IntPtr.Zero, flags, name);
        if ( mStoreHandle == IntPtr.Zero )
        {
          mLog.Debug("Failed to open store");
        }
      }
    }

    /// <summary>
    /// Dispatches on the path chosen by the static constructor; true means the certificate is
    /// accepted, and a certificate seen for the first time for this host has also been handed to
    /// the store.
    /// </summary>
    public bool Validate(X509Certificate certificate)
    {
      // The configured certificate store may depend on the type of framework
      // we're on
      if ( mSupportedProfile )
      {
        return Validate_v2(certificate);
      }
      else
      {
        return Validate_v1(certificate);
      }
    }

    /// <summary>
    /// Releases the store opened by the constructor; call it after the last Validate, because both
    /// validators read the open store.
    /// </summary>
    public void Close()
    {
      if ( mSupportedProfile )
      {
        X509Store_Close(mCertificateStore);
      }
      else
      {
        if ( mStoreHandle != IntPtr.Zero )
        {
          CertCloseStore(mStoreHandle, 0);
        }
      }
    }

    // Functions for R/W access to the certificates in the store

    object X509Store_ctor(String name, object location)
    {
      // Builds the X509Store(String, StoreLocation) constructor signature from the resolved types
      // and returns the new store as object, so this class never names X509Store at compile time.
      Type[] types = new Type[2];
      types[0] = typeof(String);
      //Can't use StoreLocation directly since this will cause jit to attempt
      //to load the 2.0 certificate stuff.
      types[1] = storelocation_type;

      ConstructorInfo c = x509store_type.GetConstructor(types);
      object[] args = new object[2];
      args[0] = name;
      args[1] = location;

      return c.Invoke(args);
    }

    /// <summary>
    /// Invokes X509Store.Open(OpenFlags) with the boxed OpenFlags value that OpenFlags_ReadWrite
    /// produces.
    /// </summary>
    void X509Store_Open(object thisobj, object flags)
    {
      Type[] types = new Type[1];
      types[0] = openflags_type;
      MethodInfo m = x509store_type.GetMethod("Open",types);
      object [] args = new object[1];
      args[0] = flags;
      m.Invoke(thisobj,args);
    }

    /// <summary>
    /// Looks up the parameterless Close overload; like every wrapper here, it repeats the member
    /// lookup on each call and caches nothing.
    /// </summary>
    void X509Store_Close(object thisobj)
    {
      Type[] types = new Type[0];
      MethodInfo m = x509store_type.GetMethod("Close",types);
      object [] args = new object[0];
      m.Invoke(thisobj, args);
    }

    /// <summary>
    /// Returns the store's Certificates collection as object; Validate_v2 walks it with the
    /// enumerator wrappers below.
    /// </summary>
    object X509Store_Certificates(object thisobj)
    {
      PropertyInfo pi = x509store_type.GetProperty("Certificates");
      return pi.GetValue(thisobj,null);
    }

    /// <summary>
    /// Add(X509Certificate2) writes the certificate into the store that the constructor opened
    /// read-write.
    /// </summary>
    void X509Store_Add(object thisobj, object cert)
    {
      Type[] types = new Type[1];
      types[0] = x509certificate2_type;
      MethodInfo m = x509store_type.GetMethod("Add",types);
      object [] args = new object[1];
      args[0] = cert;
      m.Invoke(thisobj,args);
    }

    // Functions that operate on X509Certificate2's

    object X509Certificate2_ctor(X509Certificate cert)
    {
      // Wraps a plain X509Certificate in an X509Certificate2 through its X509Certificate
      // constructor so the richer properties below can be read.
      Type[] types = new Type[1];
      types[0] = typeof(X509Certificate);

      ConstructorInfo c = x509certificate2_type.GetConstructor(types);
      object[] args = new object[1];
      args[0] = cert;

      return c.Invoke(args);
    }
        
    /// <summary>
    /// SubjectName and IssuerName are X500DistinguishedName objects; their Name strings drive every
    /// host and self-signed comparison in Validate_v2.
    /// </summary>
    object X509Certificate2_SubjectName(object thisobj)
    {
      PropertyInfo pi = x509certificate2_type.GetProperty("SubjectName");
      return pi.GetValue(thisobj,null);
    }

    object X509Certificate2_IssuerName(object thisobj)
    {
      PropertyInfo pi = x509certificate2_type.GetProperty("IssuerName");
      return pi.GetValue(thisobj,null);
    }

    /// <summary>
    /// Subject and Issuer are the plain string forms and are used only for logging next to the
    /// distinguished-name versions.
    /// </summary>
    string X509Certificate2_Subject(object thisobj)
    {
      PropertyInfo pi = x509certificate2_type.GetProperty("Subject");
      return (string)pi.GetValue(thisobj,null);
    }

    string X509Certificate2_Issuer(object thisobj)
    {
      PropertyInfo pi = x509certificate2_type.GetProperty("Issuer");
      return (string)pi.GetValue(thisobj,null);
    }

    int X509Certificate2_Version(object thisobj)
    {
      PropertyInfo pi = x509certificate2_type.GetProperty("Version");
      return (int)pi.GetValue(thisobj,null);
    }

    string X509Certificate2_SerialNumber(object thisobj)
    {
      PropertyInfo pi = x509certificate2_type.GetProperty("SerialNumber");
      return (string)pi.GetValue(thisobj,null);
    }

    /// <summary>
    /// Thumbprint supplies the string that Validate_v2 compares after Equals has matched.
    /// </summary>
    string X509Certificate2_Thumbprint(object thisobj)
    {
      PropertyInfo pi = x509certificate2_type.GetProperty("Thumbprint");
      return (string)pi.GetValue(thisobj,null);
    }

    /// <summary>
    /// Resolves the Equals overload matched against an X509Certificate2 parameter and calls it on
    /// the stored certificate, passing the presented one.
    /// </summary>
    bool X509Certificate2_Equals(object thisobj, object cert)
    {
      Type[] types = new Type[1];
      types[0] = x509certificate2_type;
      MethodInfo m = x509certificate2_type.GetMethod("Equals", types);
      object[] args = new object[1];
      args[0] = cert;
      return (bool)m.Invoke(thisobj,args);
    }

    // X500DistinguishedName

    string X500DistinguishedName_Name(object thisobj)
    {
      PropertyInfo pi = x500distinguishedname_type.GetProperty("Name");
      return (string)pi.GetValue(thisobj,null);
    }

    // X509Chain

    object X509Chain_ctor()
    {
      // Creates an X509Chain with its parameterless constructor; Validate_v2 builds a new one on
      // each call.
      Type[] types = new Type[0];
      ConstructorInfo c = x509chain_type.GetConstructor(types);
      object[] args = new object[0];
      return c.Invoke(args);
    }

    void X509Chain_setChainPolicy(object thisobj, object policy)
    {
      PropertyInfo pi = x509chain_type.GetProperty("ChainPolicy");
      pi.SetValue(thisobj, policy, null);
    }

    /// <summary>
    /// ChainStatus is an array of X509ChainStatus structs; each element read with GetValue is
    /// boxed, so its Status is reached through X509ChainStatus_Status.
    /// </summary>
    Array X509Chain_ChainStatus(object thisobj)
    {
      PropertyInfo pi = x509chain_type.GetProperty("ChainStatus");
      return (Array)pi.GetValue(thisobj,null);
    }

    /// <summary>
    /// Build returns false when the chain does not validate under the attached policy; Validate_v2
    /// then inspects ChainStatus to decide whether to accept the certificate anyway.
    /// </summary>
    bool X509Chain_Build(object thisobj, object cert)
    {
      Type[] types = new Type[1];
      types[0] = x509certificate2_type;
      MethodInfo m = x509chain_type.GetMethod("Build",types);
      object[] args = new object[1];
      args[0] = cert;
      return (bool)m.Invoke(thisobj,args);
    }

    // X509ChainPolicy

    object X509ChainPolicy_ctor()
    {
      Type[] types = new Type[0];
      ConstructorInfo c = x509chainpolicy_type.GetConstructor(types);
      object[] args = new object[0];
      return c.Invoke(args);
    }

    void X509ChainPolicy_setRevocationMode(object thisobj, object mode)
    {
      PropertyInfo pi = x509chainpolicy_type.GetProperty("RevocationMode");
      pi.SetValue(thisobj, mode, null);
    }

    /// <summary>
    /// Reads the static NoCheck field, unboxes it to int, and rebuilds a value of the enum type
    /// with Enum.ToObject, giving a boxed X509RevocationMode that the RevocationMode setter
    /// accepts. The argument to GetValue is ignored for a static field. StoreLocation_CurrentUser,
    /// OpenFlags_ReadWrite and X509ChainStatusFlags_UntrustedRoot follow the same pattern.
    /// </summary>
    object X509RevocationMode_NoCheck()
    {
      FieldInfo fi = x509revocationmode_type.GetField("NoCheck");
      int value = (int)fi.GetValue(x509revocationmode_type);
      return System.Enum.ToObject(x509revocationmode_type, value);
    }

    // X509ChainStatus

    object X509ChainStatus_Status(object thisobj)
    {
      // Returns the entry's X509ChainStatusFlags still boxed, so Validate_v2 can compare it with
      // Equals.
      PropertyInfo pi = x509chainstatus_type.GetProperty("Status");
      return pi.GetValue(thisobj,null);
    }

    // X509ChainStatusFlags

    object X509ChainStatusFlags_UntrustedRoot()
    {
      // The Equals comparison in Validate_v2 needs a boxed value of the same enum type, which
      // Enum.ToObject supplies; a boxed int would compare unequal to the enum value.
      FieldInfo fi = x509chainstatusflags_type.GetField("UntrustedRoot");
      int value = (int)fi.GetValue(x509chainstatusflags_type);
      return System.Enum.ToObject(x509chainstatusflags_type, value);
    }

    // X509Certificate2Collection

    object X509Certificate2Collection_GetEnumerator(object thisobj)
    {
      // The returned enumerator is driven by the two X509Certificate2Enumerator wrappers below,
      // through MoveNext and then Current.
      Type[] types = new Type[0];
      MethodInfo m = x509certificate2collection_type.GetMethod("GetEnumerator",types);
      object[] args = new object[0];
      return m.Invoke(thisobj,args);
    }

    // X509Certificate2Enumerator

    bool X509Certificate2Enumerator_MoveNext(object thisobj)
    {
      Type[] types = new Type[0];
      MethodInfo m = x509certificate2enumerator_type.GetMethod("MoveNext", types);
      object[] args = new object[0];
      return (bool)m.Invoke(thisobj, args);
    }

    object X509Certificate2Enumerator_Current(object thisobj)
    {
      PropertyInfo pi = x509certificate2enumerator_type.GetProperty("Current");
      return pi.GetValue(thisobj,null);
    }

    /// <summary>
    /// CurrentUser selects the per-user store location, matching the CERT_SYSTEM_STORE_CURRENT_USER
    /// flag of the P/Invoke path.
    /// </summary>
    object StoreLocation_CurrentUser()
    {
      FieldInfo fi = storelocation_type.GetField("CurrentUser");
      int value = (int)fi.GetValue(storelocation_type);
      return System.Enum.ToObject(storelocation_type, value);
    }

    /// <summary>
    /// ReadWrite is what lets Validate_v2 add newly seen certificates to the store.
    /// </summary>
    object OpenFlags_ReadWrite()
    {
      FieldInfo fi = openflags_type.GetField("ReadWrite");
      int value = (int)fi.GetValue(openflags_type);
      return System.Enum.ToObject(openflags_type, value);
    }

    // Certificate validation code

    // Does the actual cert validation.
    bool Validate_v2(X509Certificate certificate)
    {
      // Every later read goes through this X509Certificate2 copy of the presented certificate.
      object certificate2 = X509Certificate2_ctor(certificate);

      object issuer_name = X509Certificate2_IssuerName(certificate2);
      object subject_name = X509Certificate2_SubjectName(certificate2);

      mLog.DebugFormat("Got v{2} cert serial {3}: Subject {0} (old {1})",
                       X500DistinguishedName_Name(subject_name),
                       X509Certificate2_Subject(certificate2),
                       X509Certificate2_Version(certificate2),
                       X509Certificate2_SerialNumber(certificate2));
      mLog.DebugFormat("Issuer {0} (old {1})",
                       X500DistinguishedName_Name(issuer_name),
                       X509Certificate2_Issuer(certificate2));
      mLog.DebugFormat("Thumbprint {0}", 
                       X509Certificate2_Thumbprint(certificate2));

      // First order of business - confirm that the hostname the
      // client is connecting for is the same as the hostname the
      // presented certificate is for
      if (X500DistinguishedName_Name(subject_name) != 
          ("CN=" + mClient.Host))
      {
        // Reached when the subject's distinguished name differs in any way from "CN=" + Host. With
        // Host "build01", "CN=build01" passes, but "CN=build01, O=Lab" or "CN=BUILD01" is rejected
        // because the comparison is exact string equality.
        mLog.Info("Hostname doesn't match subject!");
        return false;
      }

      // Now we check the validity of the cert itself
      
      object chain = X509Chain_ctor();

      // A fresh default policy is attached to the chain, and its revocation mode is then set to
      // NoCheck; the P/Invoke path likewise passes no revocation flag.
      object certval_policy = X509ChainPolicy_ctor();
      X509Chain_setChainPolicy(chain, certval_policy);

      X509ChainPolicy_setRevocationMode(certval_policy, X509RevocationMode_NoCheck());

      // Build fails for a self-signed certificate that is not in a trusted root store, and that is
      // the one failure case the else branch can still accept.
      if (X509Chain_Build(chain, certificate2))
      {
        mLog.Debug("cert is valid!");
      }
      else
      {
        // We need to catch the self signed certificate case, which
        // we will accept, but check for everything else and fail on
        // anything bad
            
        if (X500DistinguishedName_Name(issuer_name) == 
            X500DistinguishedName_Name(subject_name))
        {
          mLog.Debug("Self-signed cert");
          // Accepts only when the chain reports exactly one status entry and that entry is
          // UntrustedRoot; a self-signed certificate that is also expired, for example, carries a
          // second entry and is rejected.
          Array status = X509Chain_ChainStatus(chain);
          if (status.Length == 1 &&
              X509ChainStatus_Status(status.GetValue(0)).Equals(
               X509ChainStatusFlags_UntrustedRoot()))
          {
            mLog.Debug("Allowing self-signed cert");
          }
          else
          {
            mLog.Info("cert NOT valid!");
            return false;
          }
        } 
        else 
        {
          mLog.Info("Not accepting invalid non-self-signed cert");
          return false;
        }
      }

      // Now we check our cache.  We can do this if there is a
      // certificate in the MRU containing the same host as the one we
      // are being presented, in which case this is the same host as
      // before

      // First we get a X509CertificateCollection (don't ask) that
      // contains the certificates in the store.

      object cert_store_bundle = X509Store_Certificates(mCertificateStore);

      // Now we iterate over that sequence of certificates to find
      // whether any of them matches the name.

      object enumerator = X509Certificate2Collection_GetEnumerator(cert_store_bundle);

      // Scans the store in enumeration order and decides on the first certificate whose subject
      // name equals "CN=" + Host; later certificates for the same host are never examined.
      while (X509Certificate2Enumerator_MoveNext(enumerator))
      {
        object cert = X509Certificate2Enumerator_Current(enumerator);
        object store_certificate_name = X509Certificate2_SubjectName(cert);

        if (X500DistinguishedName_Name(store_certificate_name) 
            == ("CN=" + mClient.Host))
        {
          mLog.Debug("We already have a certificate for this host");
          
          // Now check that the cert we had before is the same as this
          // one

          if (X509Certificate2_Equals(cert, certificate2))
          {
            mLog.Debug("This cert is in the store");

            // Runs only after Equals has matched; both checks must agree before the stored entry
            // vouches for the presented certificate.
            if (X509Certificate2_Thumbprint(cert) == X509Certificate2_Thumbprint(certificate2))
            {
              mLog.Debug("We know this cert is OK");
              return true;
            }

            mLog.Info("Mismatched thumbprint");
            return false;
          }
          else
          {
            // A different certificate for a known host is rejected even though its chain passed
            // above, so the store keeps refusing a changed server certificate until the old entry
            // is removed from it.
            mLog.Info("Stored certificate doesn't match presented certificate");
            return false;
          }
        }
      }

      mLog.Debug("Cert was NOT in the store, adding it");

      // First sight of this host: the certificate that passed the checks above is stored and
      // accepted, becoming the reference for later connections to the same host.
      X509Store_Add(mCertificateStore, certificate2);

      return true;
    }

    // Reference structs for access to the certificate validation
    // code in CryptoAPI since .NET doesn't have a version of these APIs
    // in 1.1 and since Mono doesn't appear to yet either.

    [StructLayout(LayoutKind.Sequential)]
    private struct CERT_CHAIN_CONTEXT 
    {
      /// <summary>
      /// Sequential layout mirrors the native chain context so Marshal.PtrToStructure can copy it;
      /// Validate_v1 reads only cbSize, cChain and TrustStatus.
      /// </summary>
      internal UInt32 cbSize;            // sizeof(CERT_CHAIN_CONTEXT)
      internal CERT_TRUST_STATUS TrustStatus;

      internal UInt32 cChain;            // number of simple chain

      internal IntPtr rgpChain;          // PCERT_SIMPLE_CHAIN * cChain

      internal UInt32 cLowerQualityChainContext;    
      internal IntPtr rgpLowerQualityChainContext;  // PCCERT_CHAIN_CONTEXT * cLowerQualityChainContext

      /// <summary>
      /// A bool field in a marshalled struct defaults to a 4-byte Win32 BOOL.
      /// </summary>
      internal bool fHasRevocationFreshnessTime; 
      internal UInt32 dwRevocationFressnessTime; // seconds of difference between max and min cert online revocation check times in a chain
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CERT_CHAIN_PARA 
    {
      /// <summary>
      /// Validate_v1 sets this from Marshal.SizeOf and leaves the remaining fields at zero, so it
      /// requests no issuance policy, URL timeout or freshness time.
      /// </summary>
      internal Int32 cbSize; // sizeof(_CERT_CHAIN_PARA)
      internal CERT_USAGE_MATCH RequestedUsage;
      internal CERT_USAGE_MATCH RequestedIssuancePolicy;
      internal UInt32 dwUrlRetrievalTimeout; //milliseconds
      internal bool fCheckRevocationFressnessTime;
      internal UInt32 dwRevocationFressnessTime;  // seconds
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CERT_ENHKEY_USAGE 
    {
      /// <summary>
      /// Zero identifiers with a null array, as Validate_v1 sets them, require no particular
      /// enhanced key usage.
      /// </summary>
      internal UInt32 cUsageIdentifier;
      internal IntPtr rgpszUsageIdentifier;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CERT_TRUST_STATUS 
    {
      /// <summary>
      /// Bit masks, but Validate_v1 compares dwErrorStatus by equality with CERT_TRUST_NO_ERROR and
      /// CERT_TRUST_IS_UNTRUSTED_ROOT instead of testing single bits.
      /// </summary>
      internal UInt32 dwErrorStatus;
      internal UInt32 dwInfoStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CERT_USAGE_MATCH 
    {
      internal UInt32 dwType;
      internal CERT_ENHKEY_USAGE Usage;
    }

    /// <summary>
    /// Opens the store named by the last argument using the provider named by the first; it returns
    /// IntPtr.Zero on failure, which the constructor checks.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", 
                              SetLastError = true, 
                              CharSet = CharSet.Auto, 
                              CallingConvention = CallingConvention.StdCall)]
    static extern System.IntPtr CertOpenStore([MarshalAs(UnmanagedType.LPStr)] String storeProvider,
                                              UInt32 dwMsgAndCertEncodingType,
                                              System.IntPtr hCryptProv,
                                              UInt32 dwFlags,
                                              String cchNameString);

    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore",
                              SetLastError = true, 
                              CallingConvention = CallingConvention.StdCall)]
    static extern bool CertCloseStore(IntPtr hCertStore, UInt32 dwFlags);

    /// <summary>
    /// A pPrevCertCntxt of IntPtr.Zero starts a search, and a previous result continues it;
    /// IntPtr.Zero as the return value ends the loop in Validate_v1.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore",
                              SetLastError = true, 
                              CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore,
                                                    UInt32 dwCertEncodingType,
                                                    UInt32 dwFindFlags, 
                                                    UInt32 dwFindType, 
                                                    [In,MarshalAs(UnmanagedType.LPWStr)]String pszFindString,
                                                    IntPtr pPrevCertCntxt);

    /// <summary>
    /// Validate_v1 passes the raw certificate bytes with ENCODING_TYPE and IntPtr.Zero as the last
    /// argument, so no context is handed back that would need freeing.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertAddEncodedCertificateToStore",
                              SetLastError = true, 
                              CharSet = CharSet.Auto, 
                              CallingConvention = CallingConvention.StdCall)]
    static extern bool CertAddEncodedCertificateToStore(IntPtr hCertStore,
                                                        UInt32 dwCertEncodingType,
                                                        Byte[] pbCertEncoded,
                                                        Int32 cbCertEncoded,
                                                        uint dwAddDisposition,
                                                        IntPtr ppCertContext);

    /// <summary>
    /// Returns a native context that Validate_v1 frees with CertFreeCertificateContext as soon as
    /// the chain has been built.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext",
                              SetLastError = true, 
                              CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr CertCreateCertificateContext(UInt32 dwCertEncodingType,
                                                      Byte[] pbCertEncoded,
                                                      Int32 cbCertEncoded);

    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext",
                              SetLastError = true, 
                              CallingConvention = CallingConvention.StdCall)]
    static extern bool CertFreeCertificateContext(IntPtr pCertContext);

    /// <summary>
    /// A true return only means a chain context was produced; trust problems appear in its
    /// TrustStatus, and the context must be released with CertFreeCertificateChain.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateChain",
                              SetLastError = true, 
                              CallingConvention = CallingConvention.StdCall)]
    static extern bool CertGetCertificateChain(IntPtr hChainEngine,
                                               IntPtr pCertContext,
                                               IntPtr ptime,
                                               IntPtr hAdditionalStore,
                                               ref CERT_CHAIN_PARA pChainPara,
                                               UInt32 dwFlags,
                                               IntPtr pvReserved,
                                               out IntPtr ppChainContext);

    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateChain",
                              SetLastError = true, 
                              CallingConvention = CallingConvention.StdCall)]
    static extern void CertFreeCertificateChain(IntPtr pChainContext);


    bool Validate_v1(X509Certificate certificate)
    {
      // Without an open store there is nothing to compare against or add to, so the certificate is
      // rejected.
      if ( mStoreHandle == IntPtr.Zero ) 
      {
        mLog.Debug("Certificate store failed to open");
        return false;
      }

      // The subject and issuer come back as strings, and the self-signed test below compares these
      // two strings directly.
      string hostname_to_check = certificate.GetName();
      string issuer = certificate.GetIssuerName();

      mLog.DebugFormat("Got cert serial {0}: Subject {1}, format {2}", certificate.GetSerialNumberString(),
                       hostname_to_check, certificate.GetFormat());
      mLog.DebugFormat("Issuer {0}",issuer);

      // First order of business - confirm that the hostname the
      // client is connecting for is the same as the hostname the
      // presented certificate is for

      if (hostname_to_check != ("CN=" + mClient.Host))
      {
        // Same exact match as in Validate_v2: the subject string must equal "CN=" + Host character
        // for character.
        mLog.Info("Hostname doesn't match subject!");
        return false;
      }

      // Now we check the validity of the cert itself

      byte[] cert_blob = certificate.GetRawCertData();
      
      // cert_blob serves twice: to create the context for chain building here, and later to add
      // the certificate to the store.
      IntPtr certctx = 
          CertCreateCertificateContext(ENCODING_TYPE,
                                   cert_blob,
                                   cert_blob.Length);

      CERT_ENHKEY_USAGE cert_usage = new CERT_ENHKEY_USAGE();
      CERT_USAGE_MATCH cert_usage_match = new CERT_USAGE_MATCH();
      CERT_CHAIN_PARA cert_chain_para = new CERT_CHAIN_PARA();

      cert_usage.cUsageIdentifier = 0;
      cert_usage.rgpszUsageIdentifier = IntPtr.Zero;

      cert_usage_match.dwType = USAGE_MATCH_TYPE_AND;
      cert_usage_match.Usage = cert_usage;

      // cbSize must be the marshalled size of the structure, which Marshal.SizeOf returns.
      cert_chain_para.cbSize = Marshal.SizeOf(cert_chain_para);
      cert_chain_para.RequestedUsage = cert_usage_match;

      //We don't use CERT_CHAIN_REVOCATION_CHECK_CHAIN because it 
      //doesn't work if ~/.config (or ~ on mac) is mounted on an NFS share
      //and we don't care about revoked certs anyway.

      IntPtr chaincontext;

      // IntPtr.Zero as the engine selects the default chain engine, and flags 0 request no
      // revocation checking.
      bool chain_valid = 
          CertGetCertificateChain(IntPtr.Zero,
                                  certctx,
                                  IntPtr.Zero,
                                  IntPtr.Zero,
                                  ref cert_chain_para,
                                  0,
                                  IntPtr.Zero,
                                  out chaincontext);

      // The certificate context is released right after the chain call; only chaincontext is used
      // from here on.
      CertFreeCertificateContext(certctx);

      if (chain_valid)
      {
        // PtrToStructure copies the native fields into a managed struct, so they remain readable
        // after CertFreeCertificateChain below.
        CERT_CHAIN_CONTEXT struct_chain_context = (CERT_CHAIN_CONTEXT) 
            Marshal.PtrToStructure(chaincontext, 
                                   typeof(CERT_CHAIN_CONTEXT));

        bool fail_validation = false;

        mLog.DebugFormat("chain context size: {0}", struct_chain_context.cbSize);
        mLog.DebugFormat("simple chains found: {0}", struct_chain_context.cChain);
        mLog.DebugFormat("TrustStatus error status: {0:x}", struct_chain_context.TrustStatus.dwErrorStatus);
        mLog.DebugFormat("TrustStatus info status: {0:x}", struct_chain_context.TrustStatus.dwInfoStatus);

        if (struct_chain_context.TrustStatus.dwErrorStatus == CERT_TRUST_NO_ERROR)
        {
          mLog.Debug("cert is valid!");
        } 
        else 
        {
          // Self-signed here means the issuer string equals the subject string. The certificate is
          // accepted only when dwErrorStatus is exactly CERT_TRUST_IS_UNTRUSTED_ROOT (0x20); any
          // extra error bit, such as 0x21, breaks the equality and the certificate is rejected.
          if (issuer == hostname_to_check) 
          {
            // We need to catch the self signed certificate case,
            // which we will allow
            mLog.Debug("Self-signed cert");
            if (struct_chain_context.TrustStatus.dwErrorStatus == 
                CERT_TRUST_IS_UNTRUSTED_ROOT)
            {
              mLog.Debug("Allowing self-signed cert");
            }
            else
            {
              mLog.Debug("cert NOT valid!");
              fail_validation = true;
            }
          } 
          else 
          {
            mLog.Info("Not accepting invalid non-self-signed cert");
            fail_validation = true;
          }
        }

        // free the chain context regardless of whether the cert was
        // valid or not
        CertFreeCertificateChain(chaincontext);

        // Now fail if the cert didn't validate and wasn't a
        // self-signed certificate
        if (fail_validation)
        {
          return false;
        }
      }
      else
      {
        // Reached when CertGetCertificateChain itself returns false; the certificate is rejected
        // without any store lookup.
        mLog.Info("Certificate chain build failed");
        return false;
      }

      // Now check whether there is a certificate in the store for this host
      // and whether it matches

      IntPtr servercert = IntPtr.Zero;

      // The subject search matches any part of the subject, so we go on
      // until we find the certificate whose subject is this very host
      do
      {
        // Starts with servercert at IntPtr.Zero and feeds each match back in as the previous
        // context, stopping at the first certificate whose whole subject is "CN=" + Host; with
        // Host "build01", an entry "CN=build01.lab" contains the search string but is skipped.
        servercert = CertFindCertificateInStore(mStoreHandle,
                                                ENCODING_TYPE,
                                                0,
                                                CERT_FIND_SUBJECT_STR,
                                                mClient.Host,
                                                servercert);
      } while (servercert != IntPtr.Zero &&
               new X509Certificate(servercert).GetName() != ("CN=" + mClient.Host));
      
      if (servercert != IntPtr.Zero)
      {
        mLog.Debug("We already have a certificate for this host");

        // stored_cert is created from the found context, which is freed on the next line; only
        // stored_cert takes part in the comparison.
        X509Certificate stored_cert = new X509Certificate(servercert);

        CertFreeCertificateContext(servercert);

        // X509Certificate.Equals compares issuer and serial number, so a replacement certificate
        // for the same host with a new serial number is rejected here.
        if (certificate.Equals(stored_cert))
        {
          mLog.Debug("This cert is in the store");
          return true;
        }
        else
        {
          mLog.Info("Stored certificate doesn't match presented certificate");
          return false;
        }
      }

      // Add the certificate to the store

      mLog.Info("Cert was NOT in the store, adding it");

      // A failed add is only logged, and the certificate is still accepted.
      if (!CertAddEncodedCertificateToStore(mStoreHandle,
                                            ENCODING_TYPE,
                                            cert_blob,
                                            cert_blob.Length,
                                            CERT_STORE_ADD_REPLACE_EXISTING,
                                            IntPtr.Zero))
      {
        mLog.Debug("Certificate add failed");
      }

      return true;
    }
  } 
}
