/*
 * Stand-in for the libraries the Beko X30 TR SDK ships beside IntegrationHubCpp.dll: OpenSSL's
 * libcrypto-3.dll, libusb-1.0.dll and zlib1.dll. BekoX30WiredService.LoadDependency requires each
 * file in BekoX30:NativeLibraryDirectory and loads it before the SDK; the stand-in SDK (bekox30.c)
 * uses none of their functions, so each is built from this file as an empty shared library under
 * the SDK's file name.
 */
