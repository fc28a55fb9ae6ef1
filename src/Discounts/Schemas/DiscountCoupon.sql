CREATE TABLE "DiscountCoupon" (
	"UUID" TEXT NOT NULL PRIMARY KEY,
	"ParentUUID" TEXT NULL,
	"Repository" TEXT NULL,
	"Type" INTEGER NULL,
	"Name" TEXT NULL,
	"Code" TEXT NULL,
	"ValidFrom" TEXT NULL,
	"ValidTo" TEXT NULL,
	"Value" TEXT NOT NULL,
	"AllProducts" INTEGER NULL,
	"UseCount" INTEGER NULL,
	"MaxUseCount" INTEGER NULL,
	"Text" TEXT NULL,
	"OrderNumbers" TEXT NULL,
	"Source" INTEGER NULL,
	"Report" TEXT NULL
);
