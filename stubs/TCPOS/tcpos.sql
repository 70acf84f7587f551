-- Stand-in of the TCPOS FrontEnd host's own tables, as far as Plugin.Clover reads them.
create table shops (id int primary key, code varchar(20), description varchar(100));
create table tills (id int primary key, code varchar(20), shop_id int);
create table articles (id int primary key, description varchar(100), price decimal(10,2), vat_percent decimal(5,2));
create table payments (id int primary key, description varchar(100), type int);
