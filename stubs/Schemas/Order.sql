CREATE TABLE "Order" (
	"UUID" TEXT NOT NULL PRIMARY KEY,
	"ParentUUID" TEXT NULL,
	"Repository" TEXT NULL,
	"Number" TEXT NULL,
	"OrderSite" TEXT NULL,
	"OrderState" TEXT NULL,
	"Email" TEXT NULL
);
