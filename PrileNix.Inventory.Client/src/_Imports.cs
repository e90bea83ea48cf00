global using System;
global using System.Net.Http;
global using System.Net.Http.Json;
global using Microsoft.AspNetCore.Components;
global using Microsoft.Extensions.Localization;
global using PrileNix.Contracts.Client;
global using PrileNix.Contracts.Localization;
global using PrileNix.Inventory.Contracts;
