// Stands in for the Dorlatix API service: sign-in and billing are plain (trial and restore give
// unpaid accounts, checkout and the billing portal answer with loopback pages).
Dorlatix.Service.DorlatixService.Create(args).Run();
