/*
 * Lists two sales payment kinds: Document and Order.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using PrileNix.Domain;

namespace PrileNix.Sales.Server.Domain;

public enum SalesPaymentKind { Document, Order }
