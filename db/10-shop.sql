-- The shop: countries and states, products and their styles, shipping, names by language, account addresses,
-- payment options and balances, gift cards, coupons, the server's payment state, orders, the shopping cart, mail sent.

-- Countries (surcharge: the international charge per item) and their states (tax rate); a country whose only
-- state is '*' takes any state.
CREATE TABLE countries (
    isocode char(2) PRIMARY KEY,
    name varchar(100) NOT NULL,
    sortorder int NOT NULL DEFAULT 100,
    surcharge numeric(10,2) NOT NULL DEFAULT 0
);
CREATE TABLE states (
    countryisocode char(2) NOT NULL REFERENCES countries,
    code varchar(10) NOT NULL,
    name varchar(100) NOT NULL,
    taxrate numeric(6,4) NOT NULL DEFAULT 0,
    active boolean NOT NULL DEFAULT true,
    PRIMARY KEY (countryisocode, code)
);
INSERT INTO countries (isocode, name, sortorder, surcharge) VALUES
    ('US', 'United States', 1, 0), ('CA', 'Canada', 2, 5), ('GB', 'United Kingdom', 3, 8), ('AU', 'Australia', 4, 10);
INSERT INTO states (countryisocode, code, name) VALUES
    ('US','AL','Alabama'),('US','AK','Alaska'),('US','AZ','Arizona'),('US','AR','Arkansas'),('US','CA','California'),
    ('US','CO','Colorado'),('US','CT','Connecticut'),('US','DE','Delaware'),('US','DC','District of Columbia'),
    ('US','FL','Florida'),('US','GA','Georgia'),('US','HI','Hawaii'),('US','ID','Idaho'),('US','IL','Illinois'),
    ('US','IN','Indiana'),('US','IA','Iowa'),('US','KS','Kansas'),('US','KY','Kentucky'),('US','LA','Louisiana'),
    ('US','ME','Maine'),('US','MD','Maryland'),('US','MA','Massachusetts'),('US','MI','Michigan'),('US','MN','Minnesota'),
    ('US','MS','Mississippi'),('US','MO','Missouri'),('US','MT','Montana'),('US','NE','Nebraska'),('US','NV','Nevada'),
    ('US','NH','New Hampshire'),('US','NJ','New Jersey'),('US','NM','New Mexico'),('US','NY','New York'),
    ('US','NC','North Carolina'),('US','ND','North Dakota'),('US','OH','Ohio'),('US','OK','Oklahoma'),('US','OR','Oregon'),
    ('US','PA','Pennsylvania'),('US','RI','Rhode Island'),('US','SC','South Carolina'),('US','SD','South Dakota'),
    ('US','TN','Tennessee'),('US','TX','Texas'),('US','UT','Utah'),('US','VT','Vermont'),('US','VA','Virginia'),
    ('US','WA','Washington'),('US','WV','West Virginia'),('US','WI','Wisconsin'),('US','WY','Wyoming'),
    ('CA','AB','Alberta'),('CA','BC','British Columbia'),('CA','MB','Manitoba'),('CA','NB','New Brunswick'),
    ('CA','NL','Newfoundland and Labrador'),('CA','NS','Nova Scotia'),('CA','ON','Ontario'),('CA','PE','Prince Edward Island'),
    ('CA','QC','Quebec'),('CA','SK','Saskatchewan'),('CA','NT','Northwest Territories'),('CA','NU','Nunavut'),('CA','YT','Yukon'),
    ('GB','*','*'),('AU','*','*');
UPDATE states SET taxrate = 0.0725 WHERE countryisocode = 'US' AND code = 'CA';
UPDATE states SET taxrate = 0.0400 WHERE countryisocode = 'US' AND code = 'NY';

-- Products (type and sub type as in producttypes/productsubtypes), their cover styles; www: sold on the web site
CREATE TABLE products (
    productpk varchar(20) PRIMARY KEY,
    producttype int NOT NULL,
    productsubtype int NOT NULL,
    sku varchar(30) NOT NULL,
    name varchar(100) NOT NULL,
    baseprice numeric(10,2) NOT NULL,
    pageprice numeric(10,2) NOT NULL DEFAULT 0,
    includedpages int NOT NULL DEFAULT 0,
    maxpages int NOT NULL DEFAULT 0,
    layflatprice numeric(10,2) NOT NULL DEFAULT 0,
    www boolean NOT NULL DEFAULT true,
    active boolean NOT NULL DEFAULT true
);
CREATE TABLE productstyles (
    stylepk varchar(20) PRIMARY KEY,
    name varchar(100) NOT NULL,
    price numeric(10,2) NOT NULL DEFAULT 0
);
INSERT INTO products VALUES
    ('PB8X8', 101, 1, 'PB8X8', 'Square photo book 8x8', 29.99, 0.99, 20, 100, 15, true, true),
    ('PB11X8', 101, 2, 'PB11X8', 'Wide photo book 11x8.5', 39.99, 1.29, 20, 100, 20, true, true),
    ('YB8X11', 101, 1, 'YB8X11', 'Yearbook 8.5x11', 19.99, 0.50, 40, 200, 0, false, true),
    ('CD5X7', 102, 5, 'CD5X7', 'Folded card 5x7', 2.99, 0, 2, 2, 0, true, true);
INSERT INTO productstyles VALUES ('SOFT', 'Softcover', 0), ('HARD', 'Hardcover', 10), ('LEATHER', 'Leather cover', 25);

-- Shipping methods to a country and state ('*': any), for a product type and sub type (-1: any)
CREATE TABLE shippingmethods (
    shippingpk serial PRIMARY KEY,
    code varchar(20) NOT NULL,
    name varchar(100) NOT NULL,
    countryisocode char(2) NOT NULL REFERENCES countries,
    state varchar(10) NOT NULL DEFAULT '*',
    producttype int NOT NULL DEFAULT -1,
    productsubtype int NOT NULL DEFAULT -1,
    price numeric(10,2) NOT NULL,
    additionalprice numeric(10,2) NOT NULL DEFAULT 0,
    days int NOT NULL
);
INSERT INTO shippingmethods (code, name, countryisocode, state, producttype, productsubtype, price, additionalprice, days) VALUES
    ('STD', 'Standard', 'US', '*', 101, -1, 7.99, 2.00, 7), ('EXP', 'Express', 'US', '*', 101, -1, 19.99, 5.00, 2),
    ('STD', 'Standard', 'US', '*', 102, -1, 0.99, 0.25, 7), ('STD', 'Standard', 'US', 'HI', 101, -1, 12.99, 3.00, 10),
    ('INT', 'International', 'CA', '*', -1, -1, 14.99, 4.00, 12), ('INT', 'International', 'GB', '*', -1, -1, 19.99, 5.00, 14),
    ('INT', 'International', 'AU', '*', -1, -1, 24.99, 6.00, 16);

-- Names in other languages than English: kind 'product' (key productpk) or 'shipping' (key code)
CREATE TABLE localizednames (
    kind varchar(20) NOT NULL,
    key varchar(20) NOT NULL,
    language varchar(10) NOT NULL,
    name varchar(200) NOT NULL,
    PRIMARY KEY (kind, key, language)
);
INSERT INTO localizednames VALUES
    ('product', 'PB8X8', 'fr', 'Livre photo carré 8x8'), ('product', 'PB11X8', 'fr', 'Livre photo paysage 11x8,5'),
    ('product', 'CD5X7', 'fr', 'Carte pliée 5x7'), ('shipping', 'STD', 'fr', 'Standard'),
    ('shipping', 'EXP', 'fr', 'Express'), ('shipping', 'INT', 'fr', 'International');

-- Account addresses (a billing and/or shipping role each, with default flags) and payment options (card number
-- encrypted with the VellevanX.Payment_CreditCard key); store credit balances
CREATE TABLE accountaddresses (
    addresspk bigserial PRIMARY KEY,
    accountid uuid NOT NULL REFERENCES accounts,
    title varchar(20), firstname varchar(100), lastname varchar(100), address varchar(200), address2 varchar(200),
    city varchar(100), state varchar(50), zipcode varchar(20), countryisocode char(2), phone varchar(30),
    billing boolean NOT NULL, shipping boolean NOT NULL,
    isdefaultbilling boolean NOT NULL, isdefaultshipping boolean NOT NULL,
    ispobox boolean NOT NULL,
    active boolean NOT NULL DEFAULT true
);
CREATE TABLE accountpayments (
    paymentpk serial PRIMARY KEY,
    accountid uuid NOT NULL REFERENCES accounts,
    creditcardnumber text NOT NULL,
    creditcardlabel varchar(30) NOT NULL,
    expiresmonth smallint NOT NULL,
    expiresyear smallint NOT NULL,
    isdefault boolean NOT NULL,
    active boolean NOT NULL DEFAULT true
);
CREATE TABLE accountbalances (
    accountid uuid PRIMARY KEY REFERENCES accounts,
    picabucks numeric(10,2) NOT NULL DEFAULT 0,
    pribero numeric(10,2) NOT NULL DEFAULT 0
);

-- Gift cards and coupons (accountid, producttype, productsubtype: NULL/-1 for any)
CREATE TABLE giftcards (
    code varchar(30) PRIMARY KEY,
    balance numeric(10,2) NOT NULL,
    expires date,
    active boolean NOT NULL DEFAULT true
);
CREATE TABLE coupons (
    code varchar(30) PRIMARY KEY,
    accountid uuid,
    producttype int NOT NULL DEFAULT -1,
    productsubtype int NOT NULL DEFAULT -1,
    percentoff numeric(5,2) NOT NULL DEFAULT 0,
    amountoff numeric(10,2) NOT NULL DEFAULT 0,
    expires date,
    active boolean NOT NULL DEFAULT true
);

-- How payments are taken: one row
CREATE TABLE serverstate (
    cctestingmode boolean NOT NULL,
    processpayments boolean NOT NULL,
    primarygateway varchar(30) NOT NULL,
    secondarygateway varchar(30) NOT NULL
);
INSERT INTO serverstate VALUES (false, true, 'PayflowPro', 'PayPal');

-- Orders, their items (one line a recipient and product) and the gift cards they used
CREATE SEQUENCE ordernumbers START 100001;
CREATE TABLE orders (
    ordernumber varchar(20) PRIMARY KEY DEFAULT 'VX' || nextval('ordernumbers'),
    accountid uuid NOT NULL,
    brandid int,
    email varchar(200),
    billtofirstname varchar(100), billtolastname varchar(100), billtoaddress1 varchar(200), billtoaddress2 varchar(200),
    billtocity varchar(100), billtostate varchar(50), billtozip varchar(20), billtocountry varchar(2), billtophone varchar(30),
    ccmaskednumber varchar(30), ccexpmonth smallint, ccexpyear smallint,
    couponcode varchar(30),
    subtotal numeric(10,2) NOT NULL, shippingtotal numeric(10,2) NOT NULL, taxestotal numeric(10,2) NOT NULL,
    surchargetotal numeric(10,2) NOT NULL, coupondiscount numeric(10,2) NOT NULL, giftcardamount numeric(10,2) NOT NULL,
    picabucksamount numeric(10,2) NOT NULL, ordertotal numeric(10,2) NOT NULL,
    usedidd boolean NOT NULL, usededd boolean NOT NULL,
    donotdeliver boolean NOT NULL, donotdispatch boolean NOT NULL,
    paymentgateway varchar(30), paymentresult varchar(200), paymentreference varchar(100),
    verisignresultcode int NOT NULL,
    dealername varchar(100), salesrep varchar(100),
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);
CREATE TABLE orderitems (
    ordernumber varchar(20) NOT NULL REFERENCES orders,
    line int NOT NULL,
    shiptofirstname varchar(100), shiptolastname varchar(100), shiptoaddress1 varchar(200), shiptoaddress2 varchar(200),
    shiptocity varchar(100), shiptostate varchar(50), shiptozip varchar(20), shiptocountry varchar(2), shiptophone varchar(30),
    shippingmethod varchar(20),
    projectpk varchar(40), projectaccountid varchar(40), userprojectsharedpk bigint NOT NULL, projecttitle varchar(200),
    printedpagecount int NOT NULL, productpk varchar(20), productstylepk varchar(20), pageid varchar(40),
    sku varchar(40), description varchar(300), quantity int NOT NULL, layflatpaper boolean NOT NULL,
    unitprice numeric(10,2) NOT NULL, baseprice numeric(10,2) NOT NULL, itemshipping numeric(10,2) NOT NULL,
    itemtax numeric(10,2) NOT NULL, itemsurcharge numeric(10,2) NOT NULL, itemtotal numeric(10,2) NOT NULL,
    PRIMARY KEY (ordernumber, line)
);
CREATE TABLE ordergiftcards (
    ordernumber varchar(20) NOT NULL REFERENCES orders,
    code varchar(30) NOT NULL REFERENCES giftcards,
    amount numeric(10,2) NOT NULL
);

-- The shopping cart: projects an account put in it, by cart type
CREATE TABLE shoppingcartitems (
    pk serial PRIMARY KEY,
    accountid uuid NOT NULL REFERENCES accounts,
    userprojectclientid uuid NOT NULL,
    quantity int NOT NULL DEFAULT 1,
    shoppingcarttypeid smallint NOT NULL DEFAULT 1,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

-- Mail the program queued, and when it went to the SMTP server
CREATE TABLE emailqueue (
    pk serial PRIMARY KEY,
    accountid uuid,
    emailtype varchar(30),
    fromaddress varchar(200), toaddresses text, bccaddresses text, subject varchar(300),
    bodytext text, htmlbody boolean NOT NULL,
    created timestamp NOT NULL,
    sent timestamp
);
